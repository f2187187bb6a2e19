using System;
using System.IO;
using System.Runtime.CompilerServices;
using Android.Host;
using Logika.Emulation;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Inspector.Tests.App
{
    /// <summary>The app started as examples/Phone starts it: the meter stand-in in-process, devices plugged, the host driven by its commands.</summary>
    internal sealed class AppSession : IDisposable
    {
        public readonly MeterDevice Meter;
        public readonly Phone Phone;
        /// <summary>
        /// Each session gets its own data folder, so connections saved by one test never show up in
        /// another.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "inspector-test-" + Guid.NewGuid().ToString("N"));

        public AppSession(string profile, string usb = null, BluetoothMode bt = BluetoothMode.On)
        {
            Directory.CreateDirectory(Data);
            Meter = MeterDevice.Load(Profile(profile));
            Meter.Start(0);
            Phone = PhoneStart.Launch(Meter, usb, bt, Data);
        }

        public static string Profile(string name, [CallerFilePath] string source = "")
        {
            // CallerFilePath is filled in at compile time, so profiles are found from this source
            // file whatever the working directory is.
            return Path.Combine(Path.GetDirectoryName(source), "..", "..", "..", "stubs", "Logika", "profiles", name + ".json");
        }

        /// <summary>Runs the commands one after another; returns the screen after the last.</summary>
        public string Run(params string[] commands)
        {
            // With no commands, the screen as it is now is returned.
            string screen = Phone.Dump();
            foreach (string command in commands) screen = Phone.Execute(command);
            return screen;
        }

        public void Dispose()
        {
            // The phone is disposed before the meter, the reverse of creation order.
            Phone.Dispose();
            Meter.Dispose();
            // A folder that cannot be deleted is left behind rather than failing the test.
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
