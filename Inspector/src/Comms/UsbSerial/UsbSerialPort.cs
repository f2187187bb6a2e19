/*
 * Provides the part of a USB serial port that does not depend on the chip: finding the device,
 * claiming one interface, locating its bulk endpoints, buffering received bytes and splitting
 * writes into chunks. Subclasses supply Init, ApplyParameters, PurgeHw and ReadHw. Open calls the
 * first two in that order once the endpoints are known, and SetParameters, Purge and Read call the
 * others as needed. Line settings are kept in fields, so they can be set before Open and are
 * applied again on each open.
 */
using System;
using System.IO;
using System.Linq;
using Android.Hardware.Usb;
using Logika.Comms.Connections;

namespace Inspector.Comms.UsbSerial
{
    /// <summary>
    /// последовательный порт USB преобразователя: общая часть (поиск устройства, конечные точки, буфер приема)
    /// </summary>
    public abstract class UsbSerialPort
    {
        protected readonly UsbManager usbManager;
        protected readonly int vendorId;
        protected readonly int productId;
        // номер интерфейса USB устройства, соответствующего порту
        protected readonly int interfaceNumber;

        /// <summary>
        /// connection is null whenever the port is closed; Open, Read and Write test it for that.
        /// </summary>
        protected UsbDeviceConnection connection;
        protected UsbInterface usbInterface;
        protected UsbEndpoint readEndpoint;
        protected UsbEndpoint writeEndpoint;

        // текущие параметры линии (применяются и при открытии порта)
        protected int baudRate = 2400;
        protected int dataBits = 8;
        /// <summary>
        /// stopBits and parity start at their enums' zero value. StopBitsCode and ParityCode map
        /// any value they do not list to 0.
        /// </summary>
        protected StopBits stopBits;
        protected Parity parity;

        // принятые, но еще не выданные байты
        readonly byte[] rxBuf = new byte[4096];
        /// <summary>
        /// rxPos is the next unread byte and rxCount is how many remain. Read refills the buffer
        /// only when rxCount is 0.
        /// </summary>
        int rxPos, rxCount;

        protected UsbSerialPort(UsbManager usbManager, int vid, int pid, int interfaceNumber)
        {
            this.usbManager = usbManager;
            this.vendorId = vid;
            this.productId = pid;
            this.interfaceNumber = interfaceNumber;
        }

        /// <summary>
        /// находит подключенное USB устройство по идентификаторам производителя и изделия
        /// </summary>
        internal static UsbDevice FindDevice(UsbManager usbManager, int vid, int pid)
        {
            // If several matching devices are attached, the first one the device list yields is
            // used.
            UsbDevice dev = usbManager.DeviceList.Values.FirstOrDefault(x => x.VendorId == vid && x.ProductId == pid);
            if (dev == null)
                throw new IOException("USB устройство не найдено");
            return dev;
        }

        /// <summary>
        /// находит конечные точки bulk приема и передачи интерфейса
        /// </summary>
        internal static void FindBulkEndpoints(UsbInterface iface, out UsbEndpoint epIn, out UsbEndpoint epOut)
        {
            epIn = null;
            epOut = null;
            for (int i = 0; i < iface.EndpointCount; i++)
            {
                UsbEndpoint ep = iface.GetEndpoint(i);
                if (ep.Type != UsbAddressing.XferBulk)
                    continue;
                // The ?? keeps the first bulk IN endpoint and the first bulk OUT endpoint; later
                // ones in the same direction are ignored.
                if (ep.Direction == UsbAddressing.In)
                    epIn = epIn ?? ep;
                else
                    epOut = epOut ?? ep;
            }
            if (epIn == null || epOut == null)
                throw new IOException("у USB устройства нет конечных точек приема/передачи");
        }

        public void Open()
        {
            // Opening a port that is already open does nothing and does not apply the parameters
            // again.
            if (connection != null)
                return;
            UsbDevice dev = FindDevice(usbManager, vendorId, productId);
            connection = usbManager.OpenDevice(dev);
            if (connection == null)
                throw new IOException("невозможно открыть устройство");
            try
            {
                usbInterface = dev.GetInterface(interfaceNumber);
                if (!connection.ClaimInterface(usbInterface, true))
                    throw new IOException("невозможно захватить интерфейс USB устройства");
                FindBulkEndpoints(usbInterface, out readEndpoint, out writeEndpoint);
                rxCount = 0;
                // These calls come after the endpoints are found because they send control
                // requests over the connection opened above. Any exception in this block closes
                // the port before rethrowing.
                Init();
                ApplyParameters();
            }
            catch
            {
                Close();
                throw;
            }
        }

        public void Close()
        {
            if (connection == null)
                return;
            try
            {
                if (usbInterface != null)
                    connection.ReleaseInterface(usbInterface);
            }
            finally
            {
                // The finally block closes and clears the connection even if releasing the
                // interface throws.
                connection.Close();
                connection = null;
                usbInterface = null;
            }
        }

        /// <summary>
        /// задает параметры линии; до открытия порта они только запоминаются
        /// </summary>
        public void SetParameters(int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
            // The fields are updated before ApplyParameters runs. If it throws, the new values
            // stay and are sent again on the next Open.
            this.baudRate = baudRate;
            this.dataBits = dataBits;
            this.stopBits = stopBits;
            this.parity = parity;
            if (connection != null)
                ApplyParameters();
        }

        public void Purge(PurgeFlags what)
        {
            bool rx = what.HasFlag(PurgeFlags.Rx);
            // The software buffer is cleared even when the port is closed; the hardware purge runs
            // only when it is open.
            if (rx)
                rxCount = 0;
            if (connection != null)
                PurgeHw(rx, what.HasFlag(PurgeFlags.Tx));
        }

        /// <summary>
        /// читает принятые байты; возвращает их количество, 0 - если за timeout мс ничего не пришло
        /// </summary>
        public int Read(byte[] buffer, int timeout)
        {
            if (connection == null)
                throw new IOException("порт не открыт");
            // Example: ReadHw returns 10 bytes and buffer holds 4. Successive calls return 4, 4
            // and 2, and only the fourth call reads the device again. If ReadHw returns 0, this
            // call returns 0.
            if (rxCount == 0)
            {
                rxPos = 0;
                rxCount = ReadHw(rxBuf, timeout);
            }
            int n = Math.Min(buffer.Length, rxCount);
            Array.Copy(rxBuf, rxPos, buffer, 0, n);
            rxPos += n;
            rxCount -= n;
            return n;
        }

        public void Write(byte[] buffer, int timeout)
        {
            if (connection == null)
                throw new IOException("порт не открыт");
            int offset = 0;
            while (offset < buffer.Length)
            {
                // Each transfer sends at most 16384 bytes and gets the full timeout. A short write
                // continues from the new offset, and a non-positive result throws.
                int n = connection.BulkTransfer(writeEndpoint, buffer, offset, Math.Min(16384, buffer.Length - offset), timeout);
                if (n <= 0)
                    throw new IOException("ошибка записи в USB устройство");
                offset += n;
            }
        }

        /// <summary>
        /// управляющий запрос к устройству
        /// </summary>
        protected int Control(int requestType, int request, int value, int index, byte[] buffer)
        {
            // Needs an open connection. The data length is the buffer's length, or 0 when buffer
            // is null, and the timeout is fixed at 1000 ms. A negative result throws with the
            // request number in hex.
            int r = connection.ControlTransfer((UsbAddressing)requestType, request, value, index, buffer, buffer == null ? 0 : buffer.Length, 1000);
            if (r < 0)
                throw new IOException(String.Format("USB устройство не выполнило запрос {0:X2}h", request));
            return r;
        }

        // коды числа стоповых битов и четности, общие для FTDI и CDC (SET_LINE_CODING)
        protected int StopBitsCode
        {
            get
            {
                switch (stopBits)
                {
                    case StopBits.OnePointFive: return 1;
                    case StopBits.Two: return 2;
                    default: return 0;
                }
            }
        }

        protected int ParityCode
        {
            get
            {
                switch (parity)
                {
                    case Parity.Odd: return 1;
                    case Parity.Even: return 2;
                    case Parity.Mark: return 3;
                    case Parity.Space: return 4;
                    default: return 0;
                }
            }
        }

        // начальная настройка микросхемы после открытия
        protected abstract void Init();

        // настройка скорости и формата символа
        protected abstract void ApplyParameters();

        // очистка буферов микросхемы
        protected abstract void PurgeHw(bool rx, bool tx);

        // чтение данных в буфер; 0 при таймауте
        protected abstract int ReadHw(byte[] dest, int timeout);
    }
}
