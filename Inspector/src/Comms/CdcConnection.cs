/*
 * Exchanges bytes with a device that exposes a CDC data interface over USB, by implementing the
 * internal open, close, purge, read and write hooks of the Connection base class. InternalOpen
 * finds the device and its bulk endpoints through the static helpers on UsbSerialPort, then claims
 * the interface. InternalRead serves bytes from a 4096-byte receive buffer and refills it with one
 * bulk transfer only when the buffer is empty. closeDevice is the one teardown path, used by
 * Dispose, InternalClose and a failed open.
 */
using System;
using global::Android.Hardware.Usb;
using Logika.Comms;
using Logika.Comms.Connections;
using Inspector.Comms.UsbSerial;

namespace Inspector.Comms
{
    /// <summary>
    /// соединение с прибором Логика, имеющим собственный USB порт (CDC ACM):
    /// обмен через bulk конечные точки интерфейса данных
    /// </summary>
    class CdcConnection : Logika.Comms.Connections.Connection
    {
        UsbManager usbManager;
        int vendorId, productId;
        UsbDeviceConnection devConn;
        UsbInterface dataIface;
        UsbEndpoint epIn, epOut;

        // принятые, но еще не выданные байты
        byte[] rxBuf = new byte[4096];
        /// <summary>
        /// rxPos is the next unread byte in rxBuf and rxCount is how many remain. When rxCount is
        /// zero, the next read must go to the device.
        /// </summary>
        int rxPos, rxCount;

        public CdcConnection(UsbManager usbManager, int vid, int pid) : base("USB", 3000)
        {
            this.usbManager = usbManager;
            this.vendorId = vid;
            this.productId = pid;
        }

        public override void Dispose(bool Disposing)
        {
            closeDevice();
        }

        protected override void InternalOpen(out string diags)
        {
            diags = null;
            UsbDevice dev = UsbSerialPort.FindDevice(usbManager, vendorId, productId);

            // интерфейс данных CDC
            dataIface = null;
            for (int i = 0; i < dev.InterfaceCount && dataIface == null; i++)
            {
                if (dev.GetInterface(i).InterfaceClass == UsbClass.CdcData)
                    dataIface = dev.GetInterface(i);
            }
            if (dataIface == null)
                throw new Exception("у USB устройства нет интерфейса данных CDC");

            devConn = usbManager.OpenDevice(dev);
            if (devConn == null)
                throw new Exception("невозможно открыть устройство");
            // Any failure after OpenDevice closes the device before rethrowing, so devConn is null
            // again and the next open starts fresh.
            try
            {
                if (!devConn.ClaimInterface(dataIface, true))
                    throw new Exception("невозможно захватить интерфейс USB устройства");
                UsbSerialPort.FindBulkEndpoints(dataIface, out epIn, out epOut);
            }
            catch
            {
                closeDevice();
                throw;
            }
            // Drops bytes left over from an earlier session.
            rxCount = 0;
        }

        private void closeDevice()
        {
            // The early return makes repeated Close or Dispose calls do nothing. The finally block
            // closes and clears devConn even if releasing the interface throws.
            if (devConn == null)
                return;
            try
            {
                devConn.ReleaseInterface(dataIface);
            }
            finally
            {
                devConn.Close();
                devConn = null;
            }
        }

        protected override void InternalClose()
        {
            closeDevice();
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            // запись синхронная, очищать при передаче нечего
            if (!what.HasFlag(PurgeFlags.Rx) || devConn == null)
                return;
            // Clearing rxCount discards buffered bytes. The loop then drains up to 16 transfers of
            // 10 ms each and stops at the first one that returns nothing.
            rxCount = 0;
            // вычитываем все, что уже пришло
            for (int i = 0; i < 16 && devConn.BulkTransfer(epIn, rxBuf, rxBuf.Length, 10) > 0; i++)
            {
            }
        }

        protected override int InternalRead(byte[] buf, int Start, int Length)
        {
            if (rxCount == 0)
            {
                // Math.Max keeps the timeout at 1 ms or more, since Android treats 0 as an
                // unlimited wait. A closed device, an error or a timeout all give n <= 0 and are
                // reported as a timeout.
                int n = devConn == null ? -1 : devConn.BulkTransfer(epIn, rxBuf, rxBuf.Length, Math.Max(1, ReadTimeout));
                if (n <= 0)
                    throw new ECommException(ExcSeverity.Error, CommError.Timeout);
                rxPos = 0;
                rxCount = n;
            }
            // Example: a 100-byte transfer with Length 64 returns 64 bytes and leaves rxPos 64 and
            // rxCount 36. The next call returns those 36 bytes without using USB.
            int cnt = Math.Min(Length, rxCount);
            Array.Copy(rxBuf, rxPos, buf, Start, cnt);
            rxPos += cnt;
            rxCount -= cnt;
            return cnt;
        }

        protected override void InternalWrite(byte[] buf, int Start, int nBytes)
        {
            int done = 0;
            while (done < nBytes)
            {
                // Each pass sends up to 16384 bytes from Start + done, with a 3000 ms timeout.
                // Example: 40000 bytes go out as 16384, 16384 and 7232 if each chunk is fully
                // accepted.
                int n = devConn == null ? -1 : devConn.BulkTransfer(epOut, buf, Start + done, Math.Min(16384, nBytes - done), 3000);
                if (n <= 0)
                    throw new Exception("ошибка записи в USB устройство");
                done += n;
            }
        }

        protected override bool isConflictingWith(Logika.Comms.Connections.Connection target)
        {
            CdcConnection cdc = target as CdcConnection;
            // Only a different CdcConnection instance with the same vendor and product IDs counts
            // as a conflict.
            return cdc != null && cdc != this && cdc.vendorId == vendorId && cdc.productId == productId;
        }
    }
}
