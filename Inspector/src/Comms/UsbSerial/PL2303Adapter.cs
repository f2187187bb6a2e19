/*
 * Supports Prolific PL2303 converters, which have one serial port on interface 0. The port sends a
 * fixed vendor-request sequence in Init, sets line parameters with the CDC SET_LINE_CODING class
 * request, purges with vendor writes and reads raw bulk data. UsbSerialPort handles opening,
 * buffering and writing.
 */
using System;
using System.Collections.Generic;
using Android.Hardware.Usb;

namespace Inspector.Comms.UsbSerial
{
    /// <summary>
    /// преобразователи Prolific PL2303
    /// </summary>
    public class PL2303Adapter : UsbSerialAdapter
    {
        public PL2303Adapter(UsbManager usbManager, int vid, int pid) : base(usbManager, vid, pid)
        {
            ports.Add(new PL2303SerialPort(usbManager, vid, pid));
        }

        /// <summary>
        /// Maps the Prolific vendor ID to the single product ID handled here.
        /// </summary>
        public static Dictionary<int, int[]> GetSupportedDevices()
        {
            return new Dictionary<int, int[]>
            {
                { UsbId.VENDOR_PROLIFIC, new int[] { UsbId.PROLIFIC_PL2303 } }
            };
        }
    }

    /// <summary>
    /// порт PL2303: вендорская инициализация и запросы класса CDC для параметров линии
    /// </summary>
    public class PL2303SerialPort : UsbSerialPort
    {
        const int REQTYPE_VENDOR_IN = 0xC0;
        const int REQTYPE_VENDOR_OUT = 0x40;
        const int REQTYPE_CLASS_OUT = 0x21;
        const int VENDOR_READ_REQUEST = 1;
        const int VENDOR_WRITE_REQUEST = 1;
        const int FLUSH_RX_REQUEST = 8;
        const int FLUSH_TX_REQUEST = 9;
        const int SET_LINE_CODING = 0x20;
        const int SET_CONTROL_LINE_STATE = 0x22;
        const int CONTROL_DTR = 1;
        const int CONTROL_RTS = 2;

        public PL2303SerialPort(UsbManager usbManager, int vid, int pid) : base(usbManager, vid, pid, 0)
        {
        }

        /// <summary>
        /// Reads one byte into a throwaway buffer. The value is discarded; only a failed transfer
        /// matters, because Control throws on it.
        /// </summary>
        void VendorIn(int value, int index)
        {
            Control(REQTYPE_VENDOR_IN, VENDOR_READ_REQUEST, value, index, new byte[1]);
        }

        void VendorOut(int value, int index)
        {
            Control(REQTYPE_VENDOR_OUT, VENDOR_WRITE_REQUEST, value, index, null);
        }

        protected override void Init()
        {
            // стандартная последовательность инициализации микросхемы
            VendorIn(0x8484, 0);
            // Each request goes out in exactly this order and must succeed; a failure throws, and
            // Open then closes the port.
            VendorOut(0x0404, 0);
            VendorIn(0x8484, 0);
            VendorIn(0x8383, 0);
            VendorIn(0x8484, 0);
            VendorOut(0x0404, 1);
            VendorIn(0x8484, 0);
            VendorIn(0x8383, 0);
            VendorOut(0, 1);
            VendorOut(1, 0);
            VendorOut(2, 0x44);
            // Raises DTR and RTS together, giving value 3.
            Control(REQTYPE_CLASS_OUT, SET_CONTROL_LINE_STATE, CONTROL_DTR | CONTROL_RTS, 0, null);
        }

        protected override void ApplyParameters()
        {
            // скорость (4 байта, младший первым), стоповые биты, четность, биты данных
            byte[] lineCoding =
            {
                (byte)baudRate, (byte)(baudRate >> 8), (byte)(baudRate >> 16), (byte)(baudRate >> 24),
                (byte)StopBitsCode, (byte)ParityCode, (byte)dataBits
            };
            // Example: 9600 baud (0x2580) gives the bytes 80h, 25h, 00h, 00h, followed by the
            // stop-bit, parity and data-bit codes.
            Control(REQTYPE_CLASS_OUT, SET_LINE_CODING, 0, 0, lineCoding);
        }

        protected override void PurgeHw(bool rx, bool tx)
        {
            // The flush codes go in the value field of a vendor write, not in the request number.
            if (rx)
                VendorOut(FLUSH_RX_REQUEST, 0);
            if (tx)
                VendorOut(FLUSH_TX_REQUEST, 0);
        }

        protected override int ReadHw(byte[] dest, int timeout)
        {
            // Reads straight into dest, which in UsbSerialPort.Read is the 4096-byte receive
            // buffer. The timeout is at least 1 ms, and an error or timeout is returned as 0.
            int n = connection.BulkTransfer(readEndpoint, dest, dest.Length, Math.Max(1, timeout));
            return n > 0 ? n : 0;
        }
    }
}
