// The phone's part for the Inspector app: starts the meter stand-in, plugs the virtual USB
// device and the Bluetooth device, launches the app on the Android stand-in host and then
// runs one host command per line of standard input, printing the screen after each.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Host;
using Logika.Emulation;

public static class PhoneStart
{
    /// <summary>Plugs the devices for the meter and launches the app; usb is ftdi, pl2303, cdc or null.</summary>
    public static Phone Launch(MeterDevice meter, string usb, BluetoothMode bt, string data)
    {
        Phone phone = new Phone(data);
        string model = meter.Meter.GetType().Name.Substring(1);
        phone.Bluetooth = bt;
        if (bt != BluetoothMode.None)
        {
            phone.AddBluetoothDevice("LOGIKA " + model, "00:1A:7D:DA:71:13", true, meter.Port);
        }
        switch (usb)
        {
            case "ftdi": phone.PlugUsb(0x0403, 0x6001, "FTDI", "FT232R USB UART", meter.Port); break;
            case "pl2303": phone.PlugUsb(0x067B, 0x2303, "Prolific Technology Inc.", "USB-Serial Controller", meter.Port); break;
            case "cdc": phone.PlugUsb(0x0483, 0x5740, "LOGIKA", model, meter.Port); break;
        }
        phone.Launch(typeof(Inspector.InspectorApp).Assembly);
        return phone;
    }

    static int Main(string[] args)
    {
        Dictionary<string, string> opt = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            opt[args[i].TrimStart('-')] = args[i + 1];
        }
        if (!opt.ContainsKey("meter"))
        {
            Console.Error.WriteLine("usage: Phone --meter PROFILE [--port N] [--usb ftdi|pl2303|cdc] [--bt on|off|none] [--data DIR]");
            return 1;
        }
        string data = opt.TryGetValue("data", out string d) ? d : Path.Combine(Path.GetTempPath(), "inspector-phone");
        Directory.CreateDirectory(data);
        BluetoothMode bt = opt.TryGetValue("bt", out string b) ? Enum.Parse<BluetoothMode>(b, true) : BluetoothMode.On;

        using (MeterDevice meter = MeterDevice.Load(opt["meter"]))
        {
            meter.Start(opt.TryGetValue("port", out string p) ? int.Parse(p) : 4001);
            using (Phone phone = Launch(meter, opt.GetValueOrDefault("usb"), bt, data))
            {
                Console.WriteLine(phone.Dump());
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length > 0)
                    {
                        Console.WriteLine(phone.Execute(line.Trim()));
                    }
                }
            }
        }
        return 0;
    }
}
