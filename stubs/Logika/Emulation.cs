// Stand-in for the meter itself: serves the stand-in SDK's line protocol (see Protocols.cs) for one meter
// described by a profile file, on 127.0.0.1 over TCP and UDP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Logika.Comms.Protocols;
using Logika.Meters;

namespace Logika.Emulation
{
    /// <summary>
    /// Emulates one meter loaded from a JSON profile: tag values, write-protected keys, value
    /// ranges, interval archive formulas and event lists. Start binds TCP and UDP on the same
    /// loopback port, retrying up to 20 times when port 0 was requested and UDP could not bind,
    /// then serves on background threads. Each tab-separated request line is answered under one
    /// lock with an OK or ER reply carrying the request's first field. Accepted writes are checked
    /// by type and range and logged to ParamsLog. Float realtime reads drift by up to one percent
    /// with a sine of the time.
    /// </summary>
    public sealed class MeterDevice : IDisposable
    {
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        static readonly DateTime origin = new DateTime(2000, 1, 1);
        readonly object sync = new object();
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly Dictionary<string, bool> opers = new Dictionary<string, bool>();
        readonly HashSet<string> writeProtected = new HashSet<string>();
        readonly Dictionary<string, double[]> ranges = new Dictionary<string, double[]>();
        readonly Dictionary<string, (int count, Dictionary<string, double[]> fields)> archives = new Dictionary<string, (int, Dictionary<string, double[]>)>();
        readonly Dictionary<string, List<(DateTime t, string text, string desc)>> events = new Dictionary<string, List<(DateTime, string, string)>>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        TimeSpan clockOffset;
        TcpListener tcp;
        UdpClient udp;
        volatile bool stopped;

        MeterDevice(Meter meter)
        {
            Meter = meter;
        }

        public Meter Meter { get; }
        public int Port { get; private set; }
        // the meter's clock, whole seconds
        DateTime now
        {
            get
            {
                var t = DateTime.Now + clockOffset;
                return t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond));
            }
        }

        public static MeterDevice Load(string profilePath)
        {
            var p = JsonDocument.Parse(File.ReadAllText(profilePath)).RootElement;
            var m = Meter.FromTypeString(p.GetProperty("model").GetString()) ?? throw new ArgumentException("unknown model");
            var d = new MeterDevice(m);
            JsonElement e;
            d.clockOffset = TimeSpan.FromSeconds(p.TryGetProperty("clockOffset", out e) ? e.GetDouble() : 0);
            if (p.TryGetProperty("tags", out e))
            {
                foreach (var t in e.EnumerateObject())
                {
                    d.values[t.Name] = t.Value.ValueKind == JsonValueKind.String ? t.Value.GetString() : t.Value.GetRawText();
                }
            }
            if (p.TryGetProperty("id", out e))
            {
                var idDef = m is Logika6 ? m.Tags.All.First(x => x.Ordinal == 8) : m.Tags.Find("ОБЩ", "ИД");
                d.values["0:" + idDef.Ordinal] = e.GetString();
            }
            if (p.TryGetProperty("protected", out e))
            {
                d.writeProtected.UnionWith(e.EnumerateArray().Select(x => x.GetString()));
            }
            if (p.TryGetProperty("ranges", out e))
            {
                foreach (var r in e.EnumerateObject())
                {
                    d.ranges[r.Name] = numbers(r.Value);
                }
            }
            if (p.TryGetProperty("archives", out e))
            {
                foreach (var a in e.EnumerateObject())
                {
                    d.archives[a.Name] = (a.Value.GetProperty("count").GetInt32(), a.Value.GetProperty("fields").EnumerateObject()
                        .ToDictionary(x => x.Name, x => numbers(x.Value)));
                }
            }
            if (p.TryGetProperty("events", out e))
            {
                foreach (var a in e.EnumerateObject())
                {
                    d.events[a.Name] = a.Value.EnumerateArray().Select(x => (d.now.AddHours(-x[0].GetDouble()), x[1].GetString(),
                        x.GetArrayLength() > 2 ? x[2].GetString() : "")).OrderBy(x => x.Item1).ToList();
                }
            }
            return d;
        }

        static double[] numbers(JsonElement e) => e.EnumerateArray().Select(x => x.GetDouble()).ToArray();

        public void Start(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                tcp = new TcpListener(IPAddress.Loopback, port);
                tcp.Start();
                Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                try
                {
                    udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
                    break;
                }
                catch (SocketException) when (port == 0 && attempt < 20)
                {
                    tcp.Stop();
                }
            }
            new Thread(acceptLoop) { IsBackground = true }.Start();
            new Thread(udpLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            tcp?.Stop();
            udp?.Dispose();
            lock (clients)
            {
                clients.ForEach(c => c.Dispose());
            }
        }

        void acceptLoop()
        {
            while (!stopped)
            {
                try
                {
                    var c = tcp.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(c);
                    }
                    new Thread(() => serve(c)) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                    if (!stopped)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
        }

        void serve(TcpClient c)
        {
            try
            {
                var s = c.GetStream();
                var rx = new List<byte>();
                var buf = new byte[4096];
                int n;
                while (!stopped && (n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    rx.AddRange(new ArraySegment<byte>(buf, 0, n));
                    string line;
                    while ((line = Wire.TakeLine(rx)) != null)
                    {
                        byte[] reply = Handle(line);
                        s.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (clients)
            {
                clients.Remove(c);
            }
            c.Dispose();
        }

        void udpLoop()
        {
            while (!stopped)
            {
                try
                {
                    IPEndPoint ep = null;
                    string text = Encoding.UTF8.GetString(udp.Receive(ref ep));
                    foreach (var line in text.Split('\n').Where(x => x.Trim() != ""))
                    {
                        byte[] reply = Handle(line);
                        udp.Send(reply, reply.Length, ep);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // one request line -> one reply line
        byte[] Handle(string line)
        {
            string[] r = line.TrimEnd('\r').Split('\t');
            return Encoding.UTF8.GetBytes(r[0] + "\t" + handle(r.Skip(1).ToArray()) + "\n");
        }

        string handle(string[] a)
        {
            lock (sync)
            {
                try
                {
                    switch (a[0])
                    {
                        case "HELLO": return ok(Meter.GetType().Name, Meter.Caption + " (эмулятор)", "00");
                        case "CLOCK": return ok(Wire.Time(now));
                        case "SPEED":
                        case "SELECT": return ok();
                        case "READ": return ok(a.Skip(1).SelectMany(read).ToArray());
                        case "WRITE": return write(int.Parse(a[1]), int.Parse(a[2]), a[3] == "" ? null : int.Parse(a[3]), Wire.Decode(a[4]) as string, a[5] == "1");
                        case "DESC": return ok(fields(archive(a[1])).SelectMany(f => new[] { f.Ordinal.ToString(), f.ChannelDef.Start.ToString(), f.EU, f.Name }).ToArray());
                        case "ARCH": return readArchive(archive(a[1]), Wire.Time(a[2]), Wire.Time(a[3]), int.Parse(a[4]), a[5] == "+");
                    }
                    return er("BadRequest", "неизвестный запрос");
                }
                catch (Exception ex)
                {
                    return er("BadRequest", ex.Message);
                }
            }
        }

        static string ok(params string[] f) => "OK" + string.Concat(f.Select(x => "\t" + Wire.Clean(x)));

        static string er(string code, string text) => "ER\t" + code + "\t" + text;

        DataTagDef def(int ch, int ord, int? idx)
        {
            return Meter.Tags.All.FirstOrDefault(d => d.Ordinal == ord && ch >= d.ChannelDef.Start && ch < d.ChannelDef.Start + d.ChannelDef.Count
                && (!(d is DataTagDef6 d6) || (idx == null ? d6.Index == null && d6.NodeType == Tag6NodeType._leaf
                    : d6.Index == idx || d6.NodeType == Tag6NodeType._array && idx < d6.Count)));
        }

        string value(string key, DataTagDef d)
        {
            if (values.TryGetValue(key, out var v))
            {
                return v;
            }
            return d.TypeCode == "s" || d.TypeCode == "a" ? "" : d.TypeCode == "b" ? "0000" : "0";
        }

        // value, oper flag, units of one tag ("channel:ordinal[:index]")
        IEnumerable<string> read(string key)
        {
            int[] k = key.Split(':').Select(int.Parse).ToArray();
            var d = def(k[0], k[1], k.Length > 2 ? k[2] : null);
            if (d == null)
            {
                return new[] { "", "0", "" };
            }
            string v = value(key, d);
            if (d.Kind == TagKind.Realtime && d.TypeCode == "f")
            {
                // current values drift a little
                double x = double.Parse(v, inv);
                v = Math.Round(x * (1 + 0.01 * Math.Sin(DateTime.Now.Ticks / 2e7 + k[1])), 3).ToString(inv);
            }
            return new[] { d.TypeCode + v, opers.TryGetValue(key, out bool o) && o ? "1" : "0", d.EU ?? "" };
        }

        string write(int ch, int ord, int? idx, string v, bool oper)
        {
            string key = ch + ":" + ord + (idx.HasValue ? ":" + idx : "");
            var d = def(ch, ord, idx);
            if (d == null)
            {
                return er("NotFound", "нет такого параметра");
            }
            if (d.Kind != TagKind.Write || writeProtected.Contains(key))
            {
                return er("WriteProtected", "не вводится: защита от изменения");
            }
            if (v != null)
            {
                v = v.Trim();
                bool good = d.TypeCode switch
                {
                    "i" => int.TryParse(v, NumberStyles.Integer, inv, out _),
                    "u" => uint.TryParse(v, NumberStyles.Integer, inv, out _),
                    "f" => double.TryParse(v = v.Replace(',', '.'), NumberStyles.Float, inv, out _),
                    "a" => v == "" || v.Split(',').All(x => int.TryParse(x, out _)),
                    "b" => v.Length % 2 == 0 && v.All(Uri.IsHexDigit),
                    _ => true
                };
                if (good && ranges.TryGetValue(key, out var r))
                {
                    double x = double.Parse(v, inv);
                    good = x >= r[0] && x <= r[1];
                }
                if (!good)
                {
                    return er("ArgumentError", "значение вне допустимого диапазона");
                }
                string old = value(key, d);
                values[key] = v;
                string name = d is DataTagDef6 d6 ? d6.Address + (idx.HasValue && d6.Index == null ? "н" + idx.Value.ToString("00") : "") : d.Name;
                addEvent("ParamsLog", name + ": " + old + " -> " + v, "");
            }
            opers[key] = oper;
            return ok();
        }

        void addEvent(string archive, string text, string desc)
        {
            if (!events.TryGetValue(archive, out var list))
            {
                events[archive] = list = new List<(DateTime, string, string)>();
            }
            list.Add((now, text, desc));
        }

        ArchiveDef archive(string key)
        {
            return (key.StartsWith("#") ? Meter.Archives.FirstOrDefault(x => x is ArchiveDef6 a6 && "#" + a6.Ordinal == key)
                : Meter.Archives.FirstOrDefault(x => x.ArchiveType.ToString() == key)) ?? throw new ArgumentException("нет такого архива");
        }

        ArchiveFieldDef[] fields(ArchiveDef ad) => Meter.ArchiveFields.Where(x => x.ArchiveType == ad.ArchiveType).ToArray();

        int setting(string name, int dflt)
        {
            var d = Meter.Tags.All.FirstOrDefault(x => x.ChannelDef.Start == 0 && x.Name == name);
            return d != null && int.TryParse(value("0:" + d.Ordinal, d), out int v) ? v : dflt;
        }

        static DateTime shift(ArchiveType at, DateTime t, int k)
        {
            return at == ArchiveType.Hour ? t.AddHours(k) : at == ArchiveType.Month ? t.AddMonths(k) : t.AddDays(k);
        }

        // record times of an archive, oldest first
        List<DateTime> times(ArchiveDef ad)
        {
            var at = ad.ArchiveType;
            if (!at.IsIntervalArchive)
            {
                return events.TryGetValue(at.ToString(), out var ev) ? ev.Select(x => x.t).ToList() : new List<DateTime>();
            }
            if (!archives.TryGetValue(at.ToString(), out var spec))
            {
                return new List<DateTime>();
            }
            DateTime n = now, last;
            int rd = setting("СР", 1), rh = setting("ЧР", 0);
            if (at == ArchiveType.Hour)
            {
                last = new DateTime(n.Year, n.Month, n.Day, n.Hour, 0, 0);
            }
            else if (at == ArchiveType.Month)
            {
                last = new DateTime(n.Year, n.Month, Math.Min(rd, 28), rh, 0, 0);
            }
            else
            {
                last = n.Date.AddHours(rh);
            }
            if (last > n)
            {
                last = shift(at, last, -1);
            }
            return Enumerable.Range(0, spec.count).Select(k => shift(at, last, k - spec.count + 1)).ToList();
        }

        // typed values of record i: an event, or an interval record generated as base + step * interval number + wobble * sin
        string[] record(ArchiveDef ad, DateTime t, int i)
        {
            var at = ad.ArchiveType;
            if (!at.IsIntervalArchive)
            {
                var e = events[at.ToString()][i];
                return new[] { "s" + e.text, "s" + e.desc };
            }
            var spec = archives[at.ToString()];
            long n = at == ArchiveType.Hour ? (long)(t - origin).TotalHours : at == ArchiveType.Month
                ? (t.Year - origin.Year) * 12 + t.Month - 1 : (long)(t - origin).TotalDays;
            return fields(ad).Select(f =>
            {
                double[] g = spec.fields.TryGetValue(f.Name, out var x) ? x : new double[] { 0, 0, 0 };
                double v = g[0] + g[1] * n + (g.Length > 2 ? g[2] * Math.Sin(n) : 0);
                switch (f.TypeCode)
                {
                    case "i": return "i" + (int)Math.Round(v);
                    case "a": return "a" + (g[1] > 0 && n % (long)g[1] == 0 ? ((int)g[0]).ToString() : "");
                    case "s": return "s" + v.ToString(inv);
                    default: return "f" + Math.Round(v, 3).ToString(inv);
                }
            }).ToArray();
        }

        string readArchive(ArchiveDef ad, DateTime from, DateTime to, int max, bool forward)
        {
            var all = times(ad);
            var sel = Enumerable.Range(0, all.Count).Where(i => all[i] >= from && all[i] <= to).ToList();
            int cnt = Math.Min(max, 32);
            sel = forward ? sel.Take(cnt).ToList() : sel.Skip(Math.Max(0, sel.Count - cnt)).Reverse().ToList();
            DateTime edge = sel.Count > 0 ? all[sel.Last()] : forward ? to : from;
            DateTime after = forward ? all.FirstOrDefault(t => t > edge) : all.LastOrDefault(t => t < edge);
            // the SPT943rev3 keeps only the interval mark in its interval records
            bool markOnly = Meter == Meter.SPT943rev3 && ad.ArchiveType.IsIntervalArchive;
            var f = new List<string> { Wire.Time(after), (ad.ArchiveType.IsIntervalArchive ? fields(ad).Length : 2).ToString() };
            foreach (int i in sel)
            {
                DateTime t = all[i];
                DateTime mark = !markOnly || ad.ArchiveType == ArchiveType.Hour ? t
                    : ad.ArchiveType == ArchiveType.Month ? new DateTime(t.Year, t.Month, 1) : t.Date;
                f.Add(markOnly ? "" : Wire.Time(t));
                f.Add(Wire.Time(mark));
                f.AddRange(record(ad, t, i));
            }
            return ok(f.ToArray());
        }
    }
}
