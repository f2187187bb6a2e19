using System;
using System.Collections.Generic;
using System.Threading;
using Android.Hardware.Usb;

namespace Inspector.Comms.UsbSerial
{
    /// <summary>
    /// преобразователи FTDI (FT232R, FT2232H, FT4232H, FT232H, FT231X)
    /// </summary>
    public class FTDIAdapter : UsbSerialAdapter
    {
        public FTDIAdapter(UsbManager usbManager, int vid, int pid) : base(usbManager, vid, pid)
        {
            // Port count follows the product ID: FT2232H has two interfaces, FT4232H four, and
            // every other supported chip one.
            int n = pid == UsbId.FTDI_FT2232H ? 2 : pid == UsbId.FTDI_FT4232H ? 4 : 1;
            for (int i = 0; i < n; i++)
            {
                // у многопортовых микросхем порты в запросах нумеруются с 1
                ports.Add(new FTDISerialPort(usbManager, vid, pid, i, n > 1 ? i + 1 : 0));
            }
        }

        /// <summary>
        /// Keys are vendor IDs and values are the product IDs this adapter handles.
        /// </summary>
        public static Dictionary<int, int[]> GetSupportedDevices()
        {
            return new Dictionary<int, int[]>
            {
                { UsbId.VENDOR_FTDI, new int[] { UsbId.FTDI_FT232R, UsbId.FTDI_FT2232H, UsbId.FTDI_FT4232H, UsbId.FTDI_FT232H, UsbId.FTDI_FT231X } }
            };
        }
    }

    /// <summary>
    /// порт FTDI: настройка вендорскими запросами SIO, два байта состояния модема в начале каждого пакета
    /// </summary>
    public class FTDISerialPort : UsbSerialPort
    {
        const int REQTYPE_VENDOR_OUT = 0x40;
        const int SIO_RESET = 0;
        const int SIO_MODEM_CTRL = 1;
        const int SIO_SET_BAUD_RATE = 3;
        const int SIO_SET_DATA = 4;
        const int SIO_RESET_SIO = 0;
        const int SIO_RESET_PURGE_RX = 1;
        const int SIO_RESET_PURGE_TX = 2;
        const int PACKET_SIZE = 64;
        const int STATUS_SIZE = 2;

        // частота, от которой делится скорость обмена
        const int BASE_CLOCK = 3000000;
        // коды дробной части делителя (в восьмых)
        static readonly int[] fracCode = { 0, 3, 2, 4, 1, 5, 6, 7 };

        readonly int portIndex;
        readonly byte[] raw = new byte[4096];

        public FTDISerialPort(UsbManager usbManager, int vid, int pid, int interfaceNumber, int portIndex)
            : base(usbManager, vid, pid, interfaceNumber)
        {
            this.portIndex = portIndex;
        }

        /// <summary>
        /// делитель частоты 3 МГц для скорости baudRate: биты 0-13 - целая часть,
        /// биты 14-16 - код дробной части (0, 1/8, 1/4, 3/8, 1/2, 5/8, 3/4, 7/8)
        /// </summary>
        public static int GetBaudDivisor(int baudRate)
        {
            // A rate of zero would divide by zero below, and rates above the 3 MHz base clock are
            // rejected.
            if (baudRate <= 0 || baudRate > BASE_CLOCK)
                throw new ArgumentOutOfRangeException("baudRate");
            // делитель в восьмых долях, с округлением к ближайшему
            int div8 = (int)((BASE_CLOCK * 8L + baudRate / 2) / baudRate);
            // The integer part has 14 bits, so the largest divisor is 0x3FFF and 7/8, and rates
            // below about 184 baud fail here.
            if (div8 > 0x3FFF * 8 + 7)
                throw new ArgumentOutOfRangeException("baudRate");
            // Example: 9600 baud gives div8 2500, which is integer part 312 and eighths 4; code 1
            // lands in bit 14, so the divisor is 0x4138.
            int divisor = (div8 >> 3) | (fracCode[div8 & 7] << 14);
            // особые значения: 3 МГц и 2 МГц
            if (divisor == 1)
                divisor = 0;
            else if (divisor == 0x4001)
                divisor = 1;
            return divisor;
        }

        protected override void Init()
        {
            Control(REQTYPE_VENDOR_OUT, SIO_RESET, SIO_RESET_SIO, portIndex, null);
            // DTR и RTS включены: от них питаются оптические головки
            Control(REQTYPE_VENDOR_OUT, SIO_MODEM_CTRL, 0x0303, portIndex, null);
        }

        protected override void ApplyParameters()
        {
            int divisor = GetBaudDivisor(baudRate);
            // Bit 16 of the divisor, the top bit of the fraction code, does not fit in wValue and
            // travels in wIndex.
            int index = divisor >> 16;
            // Multi-port chips take the port number in the low byte of wIndex, which moves that
            // bit to the high byte.
            if (portIndex > 0)
                index = (index << 8) | portIndex;
            Control(REQTYPE_VENDOR_OUT, SIO_SET_BAUD_RATE, divisor & 0xFFFF, index, null);
            // Data bits go in bits 0-7, the parity code from bit 8 and the stop-bit code from bit
            // 11; 8E1 gives 0x0208.
            int value = dataBits | (ParityCode << 8) | (StopBitsCode << 11);
            Control(REQTYPE_VENDOR_OUT, SIO_SET_DATA, value, portIndex, null);
        }

        protected override void PurgeHw(bool rx, bool tx)
        {
            if (rx)
                Control(REQTYPE_VENDOR_OUT, SIO_RESET, SIO_RESET_PURGE_RX, portIndex, null);
            if (tx)
                Control(REQTYPE_VENDOR_OUT, SIO_RESET, SIO_RESET_PURGE_TX, portIndex, null);
        }

        protected override int ReadHw(byte[] dest, int timeout)
        {
            // With timeout 0 the loop body still runs once.
            long deadline = Environment.TickCount64 + timeout;
            do
            {
                // Android treats a bulk timeout of 0 as infinite, so at least 1 ms is passed.
                int wait = (int)Math.Max(1, deadline - Environment.TickCount64);
                int n = connection.BulkTransfer(readEndpoint, raw, raw.Length, wait);
                // A failed or timed-out transfer is reported as no data.
                if (n < 0)
                    return 0;
                int count = StripStatus(raw, n, dest);
                if (count > 0)
                    return count;
                // пришли только байты состояния - данных пока нет
                Thread.Sleep(10);
            } while (Environment.TickCount64 < deadline);
            return 0;
        }

        /// <summary>
        /// копирует данные пакетов в dest, отбрасывая 2 байта состояния в начале каждого 64-байтного пакета
        /// </summary>
        public static int StripStatus(byte[] src, int length, byte[] dest)
        {
            int count = 0;
            for (int p = 0; p < length; p += PACKET_SIZE)
            {
                // Only the last packet may be short, and one of two bytes or less carries no data.
                // Example: 130 bytes read give 62 + 62 + 0 = 124.
                int chunk = Math.Min(PACKET_SIZE, length - p) - STATUS_SIZE;
                if (chunk <= 0)
                    continue;
                // dest must hold length minus two bytes per packet; raw and rxBuf are both 4096
                // bytes, so a full read fits.
                Array.Copy(src, p + STATUS_SIZE, dest, count, chunk);
                count += chunk;
            }
            return count;
        }
    }
}
