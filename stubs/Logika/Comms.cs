// Stand-in for the Logika SDK's Logika.Comms: the bus monitor and the communication exception.
using System;
using System.Collections.Generic;
using Logika.Comms.Connections;

namespace Logika.Comms
{
    /// <summary>
    /// Defines the communication exception and a singleton monitor that forwards traffic events
    /// only for connections registered with it. Reset drops both the registrations and every
    /// subscriber.
    /// </summary>
    public enum ExcSeverity { Error }

    public enum CommError { Timeout }

    public class ECommException : Exception
    {
        internal const string ProtocolError = "ошибка протокола обмена";

        public ECommException(ExcSeverity severity, CommError reason)
            : base("нет ответа от прибора")
        {
        }

        internal ECommException(string message)
            : base(message)
        {
        }
    }

    public delegate void MonitorEventHandler(Connection sender, Connection.MonitorEvent evt);

    // Relays the traffic events of the registered connections
    public class Monitor
    {
        public static Monitor Instance { get; } = new Monitor();

        readonly List<Connection> connections = new List<Connection>();

        public event MonitorEventHandler MonitorEvent;

        public void Reset()
        {
            lock (connections)
            {
                connections.Clear();
                MonitorEvent = null;
            }
        }

        public void RegisterConnection(Connection c)
        {
            lock (connections)
            {
                if (!connections.Contains(c))
                {
                    connections.Add(c);
                }
            }
        }

        public void UnregisterConnection(Connection c)
        {
            lock (connections)
            {
                connections.Remove(c);
            }
        }

        internal void Notify(Connection sender, Connection.MonitorEvent evt)
        {
            MonitorEventHandler h;
            lock (connections)
            {
                h = connections.Contains(sender) ? MonitorEvent : null;
            }
            h?.Invoke(sender, evt);
        }
    }
}
