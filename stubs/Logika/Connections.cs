// Stand-in for the Logika SDK's Logika.Comms.Connections: the connection base (traffic through the
// Internal* members, monitor events), the serial connection base, and TCP / UDP connections over sockets.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Logika.Comms.Protocols;

namespace Logika.Comms.Connections
{
    /// <summary>
    /// Connections carry one-line text exchanges. Exchange takes a lock on the connection, purges
    /// pending input and writes the request plus a newline. It then reads until Wire.TakeLine
    /// yields a line that begins with the request's text up to and including its first tab,
    /// skipping other lines and returning the rest of the matching one. Exchange needs Open first.
    /// A read of zero or fewer bytes, or any failure, raises a CommError monitor event and ends as
    /// ECommException. TCP treats a timeout of zero or less as infinite, and UDP hands a datagram
    /// out over several reads. The serial base here keeps only the baud rate.
    /// </summary>
    public enum BaudRate { Unknown = 0, b2400 = 2400 }

    // values as the serial chips encode them
    public enum StopBits { One = 0, OnePointFive = 1, Two = 2 }

    public enum Parity { None = 0, Odd = 1, Even = 2, Mark = 3, Space = 4 }

    [Flags]
    public enum PurgeFlags { Rx = 1, Tx = 2 }

    public abstract class Connection
    {
        public enum MonitorEventType { Transmit, Receive, CommError }

        public class MonitorEvent
        {
            public MonitorEventType evtType;
            public string info;
        }

        readonly List<byte> rx = new List<byte>();

        protected Connection(string address, int readTimeout)
        {
            Address = address;
            ReadTimeout = readTimeout;
        }

        internal string Address { get; }
        public int ReadTimeout { get; set; }
        bool isOpen;

        public void Open()
        {
            InternalOpen(out _);
            isOpen = true;
        }

        public void Close()
        {
            if (isOpen)
            {
                isOpen = false;
                InternalClose();
            }
        }

        public virtual void Dispose(bool disposing)
        {
        }

        protected abstract void InternalOpen(out string diags);
        protected abstract void InternalClose();
        protected abstract void InternalPurgeComms(PurgeFlags what);
        protected abstract int InternalRead(byte[] buf, int start, int length);
        protected abstract void InternalWrite(byte[] buf, int start, int nBytes);
        protected abstract bool isConflictingWith(Connection target);

        void notify(MonitorEventType t, string info)
        {
            Monitor.Instance.Notify(this, new MonitorEvent { evtType = t, info = info });
        }

        // one request line out; the reply is the first line that starts with the request's first field
        internal string Exchange(string request)
        {
            string id = request.Substring(0, request.IndexOf('\t') + 1);
            lock (this)
            {
                try
                {
                    if (!isOpen)
                    {
                        throw new ECommException("соединение не открыто");
                    }
                    InternalPurgeComms(PurgeFlags.Rx | PurgeFlags.Tx);
                    rx.Clear();
                    byte[] req = Encoding.UTF8.GetBytes(request + "\n");
                    notify(MonitorEventType.Transmit, request);
                    InternalWrite(req, 0, req.Length);
                    byte[] buf = new byte[4096];
                    while (true)
                    {
                        string reply;
                        while ((reply = Wire.TakeLine(rx)) == null)
                        {
                            int n = InternalRead(buf, 0, buf.Length);
                            if (n <= 0)
                            {
                                throw new ECommException(ExcSeverity.Error, CommError.Timeout);
                            }
                            notify(MonitorEventType.Receive, n + " bytes");
                            rx.AddRange(new ArraySegment<byte>(buf, 0, n));
                        }
                        reply = reply.TrimEnd('\r');
                        if (reply.StartsWith(id))
                        {
                            return reply.Substring(id.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    notify(MonitorEventType.CommError, ex.Message);
                    if (ex is ECommException)
                    {
                        throw;
                    }
                    throw new ECommException(ex.Message);
                }
            }
        }
    }

    public abstract class SerialConnection : Connection
    {
        protected SerialConnection(int readTimeout, string address)
            : base(address, readTimeout)
        {
        }

        public virtual BaudRate BaudRate { get; set; }

        public virtual void SetStopBits(StopBits stopBits)
        {
        }

        public virtual void SetParams(BaudRate baudRate, int DataBits, StopBits StopBits, Parity Parity)
        {
            BaudRate = baudRate;
        }
    }

    public class TcpConnection : Connection
    {
        readonly string host;
        readonly int port;
        TcpClient client;
        NetworkStream stream;

        public TcpConnection(string host, int port, int readTimeout)
            : base(host + ":" + port, readTimeout)
        {
            this.host = host;
            this.port = port;
        }

        protected override void InternalOpen(out string diags)
        {
            diags = null;
            client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(host, port).Wait(Math.Max(ReadTimeout, 1000)))
                {
                    throw new TimeoutException();
                }
            }
            catch (Exception ex)
            {
                client.Dispose();
                throw new Exception("нет соединения с " + Address + ": " + (ex.InnerException ?? ex).Message);
            }
            client.NoDelay = true;
            stream = client.GetStream();
        }

        protected override void InternalClose()
        {
            client?.Dispose();
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            if (what.HasFlag(PurgeFlags.Rx))
            {
                while (client.Available > 0)
                {
                    stream.ReadExactly(new byte[client.Available]);
                }
            }
        }

        protected override int InternalRead(byte[] buf, int start, int length)
        {
            stream.ReadTimeout = ReadTimeout > 0 ? ReadTimeout : System.Threading.Timeout.Infinite;
            try
            {
                return stream.Read(buf, start, length);
            }
            catch (System.IO.IOException ex) when (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
            {
                throw new ECommException(ExcSeverity.Error, CommError.Timeout);
            }
        }

        protected override void InternalWrite(byte[] buf, int start, int nBytes)
        {
            stream.Write(buf, start, nBytes);
        }

        protected override bool isConflictingWith(Connection target)
        {
            return target is TcpConnection t && t.Address == Address;
        }
    }

    public class UdpConnection : Connection
    {
        readonly string host;
        readonly int port;
        UdpClient client;
        byte[] pending = new byte[0];

        public UdpConnection(string host, int port, int readTimeout)
            : base(host + ":" + port, readTimeout)
        {
            this.host = host;
            this.port = port;
        }

        protected override void InternalOpen(out string diags)
        {
            diags = null;
            client = new UdpClient();
            client.Connect(host, port);
        }

        protected override void InternalClose()
        {
            client?.Dispose();
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            if (what.HasFlag(PurgeFlags.Rx))
            {
                pending = new byte[0];
                while (client.Available > 0)
                {
                    System.Net.IPEndPoint ep = null;
                    client.Receive(ref ep);
                }
            }
        }

        protected override int InternalRead(byte[] buf, int start, int length)
        {
            if (pending.Length == 0)
            {
                client.Client.ReceiveTimeout = ReadTimeout;
                try
                {
                    System.Net.IPEndPoint ep = null;
                    pending = client.Receive(ref ep);
                }
                catch (SocketException)
                {
                    throw new ECommException(ExcSeverity.Error, CommError.Timeout);
                }
            }
            int n = Math.Min(length, pending.Length);
            Array.Copy(pending, 0, buf, start, n);
            pending = pending[n..];
            return n;
        }

        protected override void InternalWrite(byte[] buf, int start, int nBytes)
        {
            client.Send(buf[start..(start + nBytes)], nBytes);
        }

        protected override bool isConflictingWith(Connection target)
        {
            return target is UdpConnection u && u.Address == Address;
        }
    }
}
