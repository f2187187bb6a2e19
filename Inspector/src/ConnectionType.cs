namespace Inspector
{
    /// <summary>
    /// вид подключения к прибору
    /// </summary>
    public enum ConnectionType
    {
        OpticalPortConnection,
        /// <summary>
        /// Values are implicit, numbered from zero in declaration order, so reordering members
        /// changes them.
        /// </summary>
        BtConnection,
        TcpConnection,
        UdpConnection
    }
}
