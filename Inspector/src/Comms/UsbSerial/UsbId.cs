namespace Inspector.Comms.UsbSerial
{
    /// <summary>
    /// идентификаторы поддерживаемых USB устройств (те же, что в device_filter.xml)
    /// </summary>
    public static class UsbId
    {
        /// <summary>
        /// These are raw 16-bit IDs compared with UsbDevice.VendorId and ProductId. Keep them in
        /// step with the filter file.
        /// </summary>
        public const int VENDOR_FTDI = 0x0403;
        public const int FTDI_FT232R = 0x6001;
        public const int FTDI_FT2232H = 0x6010;
        public const int FTDI_FT4232H = 0x6011;
        public const int FTDI_FT232H = 0x6014;
        public const int FTDI_FT231X = 0x6015;

        public const int VENDOR_PROLIFIC = 0x067B;
        public const int PROLIFIC_PL2303 = 0x2303;

        // приборы Логика с собственным USB портом (CDC ACM)
        public const int VENDOR_STM = 0x0483;
        /// <summary>
        /// Neither the FTDI adapter nor the PL2303 adapter lists this ID.
        /// </summary>
        public const int STM_CDCACM = 0x5740;
    }
}
