/*
 * Provides a serial connection over a USB-serial adapter chosen by USB vendor and product id.
 * Probe maps an FTDI or Prolific vendor id with a supported product id to an adapter type. The
 * constructor instantiates that type by reflection, or throws if it is unsupported. InternalOpen
 * opens the adapter's first port. Line settings are kept in fields and the full set is pushed to
 * that port on every change.
 */
using System;
using System.Linq;
using global::Android.Hardware.Usb;
using Logika.Comms;
using Logika.Comms.Connections;

using LogikaConn = Logika.Comms.Connections;
using Inspector.Comms.UsbSerial;
using Android.Util;

namespace Inspector.Comms
{
    class UsbComConnection : SerialConnection
    {
        UsbManager usbManager;
        UsbSerialAdapter adapter;
        UsbSerialPort port;
        private StopBits mStopBits;
        private Parity mParity;
        /// <summary>
        /// Defaults are 2400 baud and 8 data bits; stop bits and parity start at their enum
        /// defaults.
        /// </summary>
        private int mBaudRate = 2400;
        private int mDataBits = 8;

        public override Logika.Comms.Connections.BaudRate BaudRate
        {
            get
            {
                // The enum's numeric value is used as the rate itself, both here and in the
                // setter's cast back to int.
                return (Logika.Comms.Connections.BaudRate)mBaudRate;
            }
            set
            {
                mBaudRate = (int)value;
                port.SetParameters(mBaudRate, mDataBits, mStopBits, mParity);
                Log.Debug(InspectorApp.TAG, String.Format("baud rate set to {0}", mBaudRate));
            }
        }

        public override void Dispose(bool Disposing)
        {
        }

        public static bool Probe(int vid, int pid, out Type adapterType)
        {
            // check first supported devices
            if (vid == UsbId.VENDOR_FTDI)
            {
                // GetSupportedDevices is indexed by vendor id to get that vendor's product ids;
                // any vendor other than these two falls through to false with a null type.
                int[] pids = FTDIAdapter.GetSupportedDevices()[UsbId.VENDOR_FTDI];
                if (pids.Contains(pid))
                {
                    adapterType = typeof(FTDIAdapter);
                    return true;
                }
            }
            else if (vid == UsbId.VENDOR_PROLIFIC)
            {
                int[] pids = PL2303Adapter.GetSupportedDevices()[UsbId.VENDOR_PROLIFIC];
                if (pids.Contains(pid))
                {
                    adapterType = typeof(PL2303Adapter);
                    return true;
                }
            }
            adapterType = null;
            return false;
        }

        public UsbComConnection(UsbManager usbManager, int vid, int pid) : base(3000, "USB")
        {
            this.usbManager = usbManager;
            Type tAdapter;

            if(Probe(vid, pid, out tAdapter))
                adapter = (UsbSerialAdapter)Activator.CreateInstance(tAdapter, usbManager, vid, pid);
            else
                throw new Exception("неподдерживаемое USB устройство");
        }

        protected override void InternalOpen(out string diags)
        {
            diags = null;
            // Port 0 is always used, and port is assigned only here, so the parameter setters act
            // on this port.
            port = adapter.ports[0];
            port.Open();
        }

        protected override void InternalClose()
        {
            port.Close();
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            port.Purge(what);
        }

        protected override int InternalRead(byte[] buf, int Start, int Length)
        {
            // Reads into a scratch buffer of Length bytes, then copies just the bytes received
            // into buf at Start.
            byte[] buff = new byte[Length];
            int bytesread = port.Read(buff, ReadTimeout);
            // A count of zero or less is treated as a timeout, so this method never returns 0.
            if (bytesread > 0)
            {
                Array.Copy(buff, 0, buf, Start, bytesread);
            }
            else
            {
                throw new ECommException(ExcSeverity.Error, CommError.Timeout);
            }
            return bytesread;
        }

        protected override void InternalWrite(byte[] buf, int Start, int nBytes)
        {
            // Copies the requested slice into its own array because port.Write takes a whole
            // array; the second argument is a fixed 3000, independent of ReadTimeout.
            byte[] buff = new byte[nBytes];
            Array.Copy(buf, Start, buff, 0, nBytes);
            port.Write(buff, 3000);
        }

        protected override bool isConflictingWith(LogikaConn.Connection target)
        {
            return false;
        }

        public override void SetStopBits(LogikaConn.StopBits stopBits)
        {
            this.mStopBits = stopBits;
            // SetParameters takes the full set, so changing stop bits resends the stored rate,
            // data bits and parity too.
            port.SetParameters(mBaudRate, mDataBits, mStopBits, mParity);
        }

        public override void SetParams(LogikaConn.BaudRate baudRate, int DataBits, LogikaConn.StopBits StopBits, LogikaConn.Parity Parity)
        {
            this.mBaudRate = (int)baudRate;
            this.mDataBits = DataBits;
            this.mStopBits = StopBits;
            this.mParity = Parity;

            port.SetParameters(mBaudRate, mDataBits, mStopBits, mParity);
            Log.Debug(InspectorApp.TAG, String.Format("baud rate set to {0}", (int)baudRate));
        }
    }
}
