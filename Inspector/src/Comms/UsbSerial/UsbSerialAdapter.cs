using System.Collections.Generic;
using Android.Hardware.Usb;

namespace Inspector.Comms.UsbSerial
{
    /// <summary>
    /// USB-последовательный преобразователь (кабель), содержит один или несколько портов
    /// </summary>
    public abstract class UsbSerialAdapter
    {
        protected readonly UsbManager usbManager;
        protected readonly int vendorId;
        protected readonly int productId;

        /// <summary>
        /// последовательные порты преобразователя
        /// </summary>
        public readonly List<UsbSerialPort> ports = new List<UsbSerialPort>();

        /// <summary>
        /// Only the IDs are stored here. Subclasses add their ports in their own constructors, and
        /// no device is opened.
        /// </summary>
        protected UsbSerialAdapter(UsbManager usbManager, int vid, int pid)
        {
            this.usbManager = usbManager;
            this.vendorId = vid;
            this.productId = pid;
        }
    }
}
