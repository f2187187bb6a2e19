// Stand-in for Mono.Android's Android.Bluetooth and Android.Hardware.Usb: virtual devices that the host plugs in,
// relaying their data to a TCP port on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Android.Content;
using Android.Host;
using Android.OS;

namespace Android.Bluetooth
{
    public enum Bond { None = 10, Bonded = 12 }
    public enum BluetoothDeviceType { Classic = 1 }
    public enum MajorDeviceClass { Uncategorized = 7936 }

    public class BluetoothClass : Java.Lang.Object
    {
        /// <summary>
        /// Always Uncategorized here; Android reports the class the remote device advertises.
        /// </summary>
        public MajorDeviceClass MajorDeviceClass => MajorDeviceClass.Uncategorized;
    }

    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryStarted = "android.bluetooth.adapter.action.DISCOVERY_STARTED";
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        internal readonly List<BluetoothDevice> Devices = new List<BluetoothDevice>();

        public static BluetoothAdapter DefaultAdapter => Phone.Current.Adapter;
        public bool IsEnabled => Phone.Current.Bluetooth == BluetoothMode.On;
        public ICollection<BluetoothDevice> BondedDevices => IsEnabled ? Devices.Where(d => d.BondState == Bond.Bonded).ToList() : new List<BluetoothDevice>();
        public bool CancelDiscovery() => IsEnabled;

        // Every virtual device is in range and discoverable: each one is found at once.
        public bool StartDiscovery()
        {
            if (!IsEnabled) return false;
            var p = Phone.Current;
            p.Broadcast(new Intent(ActionDiscoveryStarted));
            foreach (var d in Devices) p.Broadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, d));
            p.Broadcast(new Intent(ActionDiscoveryFinished));
            return true;
        }
    }

    public class BluetoothDevice : Java.Lang.Object, IParcelable
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        internal readonly int Port;

        internal BluetoothDevice(string name, string address, bool bonded, int port)
        {
            Name = name;
            Address = address;
            BondState = bonded ? Bond.Bonded : Bond.None;
            Port = port;
        }

        public string Name { get; }
        public string Address { get; }
        public Bond BondState { get; private set; }
        public BluetoothClass BluetoothClass { get; } = new BluetoothClass();
        /// <summary>
        /// Always Classic, unlike Android, which reports the device's actual type.
        /// </summary>
        public BluetoothDeviceType Type => BluetoothDeviceType.Classic;
        /// <summary>
        /// The UUID is ignored: the socket relays to the device's TCP port, where Android uses the
        /// UUID for the SDP lookup.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);

        /// <summary>
        /// Bonds at once and sends no broadcast; on Android bonding is asynchronous, passing
        /// through the bonding state with ACTION_BOND_STATE_CHANGED broadcasts.
        /// </summary>
        public bool CreateBond()
        {
            if (BondState == Bond.Bonded || !BluetoothAdapter.DefaultAdapter.IsEnabled) return false;
            BondState = Bond.Bonded;
            return true;
        }
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice device;
        Socket socket;
        SocketStream stream;
        internal BluetoothSocket(BluetoothDevice device) { this.device = device; }
        public Stream InputStream => stream;
        public Stream OutputStream => stream;

        public void Connect()
        {
            if (BluetoothAdapter.DefaultAdapter?.IsEnabled != true) throw new IOException("Bluetooth is off");
            socket = SocketStream.Relay(device.Port);
            stream = new SocketStream(socket);
        }

        public void Close() { socket?.Close(); }
    }
}

namespace Android.Hardware.Usb
{
    public enum UsbAddressing { Out = 0, XferBulk = 2, XferInterrupt = 3, In = 128 }
    public enum UsbClass { Comm = 2, CdcData = 10, VendorSpec = 255 }

    public class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";
        internal UsbDevice Plugged;

        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                var d = Plugged;
                var list = new Dictionary<string, UsbDevice>();
                if (d != null) list[d.DeviceName] = d;
                return list;
            }
        }

        public UsbDeviceConnection OpenDevice(UsbDevice device) => device.Attached ? new UsbDeviceConnection(device) : null;
        /// <summary>
        /// Permission is always granted here; Android needs the user to grant access first.
        /// </summary>
        public bool HasPermission(UsbDevice device) => true;
    }

    public class UsbDevice : Java.Lang.Object, IParcelable
    {
        static int count;
        internal readonly string Manufacturer, Product;
        internal readonly int Port;
        internal volatile bool Attached = true;
        internal readonly List<UsbDeviceConnection> Connections = new List<UsbDeviceConnection>();
        readonly UsbInterface[] interfaces;

        internal UsbDevice(int vendorId, int productId, string manufacturer, string product, int port)
        {
            VendorId = vendorId;
            ProductId = productId;
            Manufacturer = manufacturer;
            Product = product;
            Port = port;
            DeviceName = "/dev/bus/usb/001/" + (++count + 1).ToString("000");
            const int bulk = (int)UsbAddressing.XferBulk, intr = (int)UsbAddressing.XferInterrupt;
            if (vendorId == 0x0403) interfaces = new[] { new UsbInterface(UsbClass.VendorSpec, (0x81, bulk), (0x02, bulk)) };
            else if (vendorId == 0x067B) interfaces = new[] { new UsbInterface(UsbClass.VendorSpec, (0x81, intr), (0x02, bulk), (0x83, bulk)) };
            else interfaces = new[] { new UsbInterface(UsbClass.Comm, (0x82, intr)), new UsbInterface(UsbClass.CdcData, (0x01, bulk), (0x81, bulk)) };
        }

        public int VendorId { get; }
        public int ProductId { get; }
        public string DeviceName { get; }
        public int InterfaceCount => interfaces.Length;
        public UsbInterface GetInterface(int index) => interfaces[index];

        internal void Detach()
        {
            Attached = false;
            lock (Connections) foreach (var c in Connections.ToList()) c.Close();
        }
    }

    public class UsbInterface : Java.Lang.Object
    {
        readonly UsbEndpoint[] endpoints;

        internal UsbInterface(UsbClass cls, params (int Address, int Type)[] eps)
        {
            InterfaceClass = cls;
            endpoints = eps.Select(e => new UsbEndpoint(e.Address, (UsbAddressing)e.Type)).ToArray();
        }

        public UsbClass InterfaceClass { get; }
        public int EndpointCount => endpoints.Length;
        public UsbEndpoint GetEndpoint(int index) => endpoints[index];
    }

    public class UsbEndpoint : Java.Lang.Object
    {
        internal UsbEndpoint(int address, UsbAddressing type) { Address = address; Type = type; }
        public int Address { get; }
        public UsbAddressing Type { get; }
        public UsbAddressing Direction => (UsbAddressing)(Address & 0x80);
    }

    public class UsbDeviceConnection : Java.Lang.Object
    {
        readonly UsbDevice device;
        Socket socket;
        bool closed;

        internal UsbDeviceConnection(UsbDevice device)
        {
            this.device = device;
            lock (device.Connections) device.Connections.Add(this);
        }

        bool Live => device.Attached && !closed;
        /// <summary>
        /// Any interface is accepted and force is ignored; only a detached device or closed
        /// connection fails.
        /// </summary>
        public bool ClaimInterface(UsbInterface intf, bool force) => Live;
        public bool ReleaseInterface(UsbInterface intf) => Live;

        public byte[] GetRawDescriptors()
        {
            int v = device.VendorId, p = device.ProductId, bcd = v == 0x0403 ? 0x0600 : v == 0x067B ? 0x0300 : 0x0200;
            // Only the 18-byte device descriptor is returned, whereas Android returns the
            // configuration, interface and endpoint descriptors after it.
            return new byte[] { 18, 1, 0x00, 0x02, (byte)(v == 0x0483 ? 2 : 0), 0, 0, 64, (byte)v, (byte)(v >> 8), (byte)p, (byte)(p >> 8), (byte)bcd, (byte)(bcd >> 8), 1, 2, 0, 1 };
        }

        // GET_DESCRIPTOR for a string answers from the device's strings; a PL2303 stalls a vendor request other than
        // its register read/write (01h); other requests are accepted.
        public int ControlTransfer(UsbAddressing requestType, int request, int value, int index, byte[] buffer, int length, int timeout)
        {
            // The timeout is ignored; control transfers complete at once.
            if (!Live || (device.VendorId == 0x067B && ((int)requestType & 0x60) == 0x40 && request != 1)) return -1;
            if (((int)requestType & 0x80) == 0 || request != 6 || (value >> 8) != 3) return buffer == null ? 0 : length;
            int i = value & 0xFF;
            byte[] body = i == 0 ? new byte[] { 0x09, 0x04 } : i == 1 ? Encoding.Unicode.GetBytes(device.Manufacturer ?? "") : i == 2 ? Encoding.Unicode.GetBytes(device.Product ?? "") : null;
            if (body == null) return -1;
            var d = new byte[] { (byte)(body.Length + 2), 3 }.Concat(body).ToArray();
            int n = Math.Min(length, d.Length);
            Array.Copy(d, buffer, n);
            return n;
        }

        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout) => BulkTransfer(endpoint, buffer, 0, length, timeout);

        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int offset, int length, int timeout)
        {
            try
            {
                if (!Live) return -1;
                socket ??= SocketStream.Relay(device.Port);
                if (endpoint.Direction == UsbAddressing.Out)
                {
                    socket.Send(buffer, offset, length, SocketFlags.None);
                    return length;
                }
                bool ftdi = device.VendorId == 0x0403;
                // An interrupt IN endpoint never yields data here: the read waits out the timeout
                // and returns -1.
                if (endpoint.Type != UsbAddressing.XferBulk || (ftdi && length < 2))
                {
                    System.Threading.Thread.Sleep(timeout);
                    return -1;
                }
                // An FTDI chip answers every 16 ms with its two modem-status bytes before the data.
                int wait = ftdi ? Math.Min(timeout <= 0 ? 16 : timeout, 16) : timeout;
                var until = DateTime.UtcNow.AddMilliseconds(wait <= 0 ? int.MaxValue / 2 : wait);
                while (socket.Available == 0 && Live && DateTime.UtcNow < until)
                {
                    if (socket.Poll(10000, SelectMode.SelectRead) && socket.Available == 0) return -1;
                }
                if (!Live) return -1;
                int head = ftdi ? 2 : 0, max = Math.Min(length - head, ftdi ? 62 : length), n = 0;
                if (socket.Available > 0) n = socket.Receive(buffer, offset + head, Math.Min(max, socket.Available), SocketFlags.None);
                if (ftdi)
                {
                    buffer[offset] = 0x01;
                    buffer[offset + 1] = 0x60;
                }
                return n + head > 0 ? n + head : -1;
            }
            catch (SocketException)
            {
                return -1;
            }
        }

        public void Close()
        {
            closed = true;
            socket?.Close();
            lock (device.Connections) device.Connections.Remove(this);
        }
    }
}
