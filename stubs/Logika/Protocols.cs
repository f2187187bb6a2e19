// Stand-in for the Logika SDK's Logika.Comms.Protocols (Protocol, .M4, .SPBus). Every call is one
// request line to the meter and one reply line back over the given Connection, in the stand-in's own
// text format, not Logika's: "id<TAB>COMMAND<TAB>args..." and "id<TAB>OK|ER<TAB>fields...".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Logika.Comms.Connections;
using Logika.Meters;

namespace Logika.Comms.Protocols
{
    // Field encoding shared by the protocols and the meter emulator
    internal static class Wire
    {
        internal const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        internal static string Time(DateTime t) => t == DateTime.MinValue ? "" : t.ToString(TimeFormat, inv);

        internal static DateTime Time(string s) => s == "" ? DateTime.MinValue : DateTime.ParseExact(s, TimeFormat, inv);

        internal static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

        internal static string Str(object o) => o is DateTime t ? Time(t) : Clean(Convert.ToString(o, inv));

        // typed value: type code + text ("" = null)
        internal static object Decode(string f)
        {
            if (string.IsNullOrEmpty(f))
            {
                return null;
            }
            string v = f.Substring(1);
            switch (f[0])
            {
                case 'i': return int.Parse(v, inv);
                case 'u': return uint.Parse(v, inv);
                case 'f': return double.Parse(v, inv);
                case 'b': return Convert.FromHexString(v);
                case 'a': return v == "" ? new int[0] : v.Split(',').Select(x => int.Parse(x, inv)).ToArray();
                default: return v;
            }
        }

        internal static string Encode(string code, object v)
        {
            if (v == null)
            {
                return "";
            }
            switch (v)
            {
                case byte[] b: return code + Convert.ToHexString(b);
                case int[] a: return code + string.Join(",", a);
                default: return code + Str(v);
            }
        }

        // a typed field as text
        internal static string Text(string f)
        {
            object v = Decode(f);
            return v is byte[] || v is int[] ? Encode("", v) : Str(v);
        }

        // the first whole line in rx, taken out of it; null while there is none
        internal static string TakeLine(List<byte> rx)
        {
            int eol = rx.IndexOf((byte)'\n');
            if (eol < 0)
            {
                return null;
            }
            string line = Encoding.UTF8.GetString(rx.GetRange(0, eol).ToArray());
            rx.RemoveRange(0, eol + 1);
            return line;
        }
    }

    public abstract class Protocol
    {
        static int seq;
        public Connection connection { get; set; }

        internal static string[] Request(Connection c, params object[] parts)
        {
            if (c == null)
            {
                throw new ECommException("нет соединения");
            }
            int id = System.Threading.Interlocked.Increment(ref seq);
            string[] f = c.Exchange(id + "\t" + string.Join("\t", parts.Select(Wire.Str))).Split('\t');
            if (f[0] != "OK" && f[0] != "ER")
            {
                throw new ECommException(ECommException.ProtocolError);
            }
            return f;
        }

        internal string[] Ask(params object[] parts)
        {
            string[] f = Request(connection, parts);
            if (f[0] != "OK")
            {
                throw new ECommException(f.Length > 2 ? f[2] : ECommException.ProtocolError);
            }
            return f;
        }

        // typed tag values: triples value, oper, eu per requested key
        internal string[] ReadKeys(IEnumerable<string> keys)
        {
            return Ask(new object[] { "READ" }.Concat(keys).ToArray());
        }

        public DateTime GetDeviceClock(Meter meter, byte? src, byte? nt)
        {
            return Wire.Time(Ask("CLOCK")[1]);
        }

        // asks the meter on the line who it is
        public static Meter AutodetectSPT(Connection connection, BaudRate fixedBaudRate, int timeout, bool askFirmware, bool askAddress,
            bool packMode, byte? srcNT, byte? dstNT, out byte[] deviceAddress, out int bytesRead, out string serviceReply)
        {
            deviceAddress = null;
            bytesRead = 0;
            serviceReply = null;
            if (connection is SerialConnection sc)
            {
                sc.SetParams(fixedBaudRate == BaudRate.Unknown ? BaudRate.b2400 : fixedBaudRate, 8, StopBits.One, Parity.None);
            }
            int oldTimeout = connection.ReadTimeout;
            connection.ReadTimeout = Math.Max(oldTimeout, timeout);
            try
            {
                string[] f = Request(connection, "HELLO");
                if (f[0] != "OK")
                {
                    return null;
                }
                serviceReply = string.Join(" ", f.Skip(1));
                bytesRead = Encoding.UTF8.GetByteCount(string.Join("\t", f)) + 1;
                if (askAddress)
                {
                    deviceAddress = Convert.FromHexString(f[3]);
                }
                return Meter.FromTypeString(f[1]);
            }
            catch (ECommException)
            {
                return null;
            }
            finally
            {
                connection.ReadTimeout = oldTimeout;
            }
        }

        // ARCH reply: OK, next (or previous) record time, record width, then per record: time, interval mark, values
        internal string[][] ReadArchive(string archive, DateTime from, DateTime to, int max, bool forward, out DateTime after)
        {
            string[] f = Ask("ARCH", archive, from, to, max, forward ? "+" : "-");
            after = Wire.Time(f[1]);
            int w = int.Parse(f[2]) + 2;
            var records = new List<string[]>();
            for (int i = 3; i + w <= f.Length; i += w)
            {
                records.Add(f[i..(i + w)]);
            }
            return records.ToArray();
        }

        // the meter's reply fields to writing one tag
        internal string[] Write(int channel, int ordinal, int? index, object value, bool oper)
        {
            return Request(connection, "WRITE", channel, ordinal, index, Wire.Encode("s", value), oper ? 1 : 0);
        }
    }
}

namespace Logika.Comms.Protocols.M4
{
    public enum M4_MeterChannel : byte { SYS = 0 }

    public enum M4ArchiveId
    {
        HourlyLogAccounting, DailyLogAccounting, MonthlyLogAccounting, SystemLogControl, ErrorsLogServicing, ParametersChangesLog
    }

    public enum ErrorCode
    {
        [Description("некорректный запрос")] BadRequest,
        [Description("параметр не найден")] NotFound,
        [Description("запись запрещена: включена защита от изменения настроек")] WriteProtected,
        [Description("недопустимое значение параметра")] ArgumentError
    }

    public class M4ArchiveRecord
    {
        public DateTime dt;
        public DateTime intervalMark;
        public object[] values;
    }

    public class TagWriteData
    {
        public int channel;
        public int ordinal;
        public object value;
        public bool oper;
    }

    public class M4Protocol : Protocol
    {
        static readonly string[] archiveNames = { "Hour", "Day", "Month", "Control", "ErrorsLog", "ParamsLog" };
        readonly Dictionary<string, (object value, bool oper)> flashCache = new Dictionary<string, (object, bool)>();

        public M4Protocol(BaudRate baudRate)
        {
        }

        static string key(int ch, int ord) => ch + ":" + ord;

        public void SelectDeviceAndChannel(Logika4 meter, byte nt, M4_MeterChannel channel)
        {
            Ask("SELECT");
        }

        // the meter switches its speed, then the line follows
        public void SetBusSpeed(Logika4 meter, byte nt, BaudRate baudRate, M4_MeterChannel channel)
        {
            Ask("SPEED");
            if (connection is SerialConnection sc)
            {
                sc.BaudRate = baudRate;
            }
        }

        public object[] readTagsM4(Logika4M meter, byte? nt, int[] channels, int[] ordinals, out bool[] opers)
        {
            string[] f = ReadKeys(ordinals.Select((x, i) => key(channels[i], x)));
            opers = ordinals.Select((x, i) => f[2 + i * 3] == "1").ToArray();
            return ordinals.Select((x, i) => Wire.Decode(f[1 + i * 3])).ToArray();
        }

        // reads the tags; Logika4L values are kept until InvalidateFlashCache4L
        public void UpdateTags(byte? src, byte nt, DataTag[] tags)
        {
            var need = tags.Where(t => !(t.def is TagDef4L) || !flashCache.ContainsKey(key(t.Channel.No, t.Ordinal))).ToArray();
            for (int i = 0; i < need.Length; i += 32)
            {
                var part = need.Skip(i).Take(32).ToArray();
                object[] v = readTagsM4(null, nt, part.Select(x => x.Channel.No).ToArray(), part.Select(x => x.Ordinal).ToArray(), out bool[] o);
                for (int j = 0; j < part.Length; j++)
                {
                    if (part[j].def is TagDef4L)
                    {
                        flashCache[key(part[j].Channel.No, part[j].Ordinal)] = (v[j], o[j]);
                    }
                    part[j].Value = v[j];
                    part[j].Oper = o[j];
                    part[j].TimeStamp = DateTime.Now;
                }
            }
            foreach (var t in tags.Except(need))
            {
                (t.Value, t.Oper) = flashCache[key(t.Channel.No, t.Ordinal)];
                t.TimeStamp = DateTime.Now;
            }
        }

        public void InvalidateFlashCache4L(byte nt, DataTag[] tags)
        {
            foreach (var t in tags)
            {
                flashCache.Remove(key(t.Channel.No, t.Ordinal));
            }
        }

        // null for each tag written, the meter's error code for each refused
        public ErrorCode?[] WriteParamsM4(Logika4M meter, byte nt, TagWriteData[] data)
        {
            return data.Select(d =>
            {
                string[] f = Write(d.channel, d.ordinal, null, d.value, d.oper);
                return f[0] == "OK" ? (ErrorCode?)null : Enum.Parse<ErrorCode>(f[1]);
            }).ToArray();
        }

        public bool WriteParameterL4(Logika4L meter, byte nt, byte channel, int ordinal, string value, bool oper)
        {
            string[] f = Write(channel, ordinal, null, value, oper);
            flashCache.Remove(key(channel, ordinal));
            if (f[0] != "OK")
            {
                throw new Exception(Logika.Utils.Extensions.GetDescription(Enum.Parse<ErrorCode>(f[1])));
            }
            return true;
        }

        // records from start on (at most maxRecords); next is the time of the record that follows, DateTime.MinValue when none
        public void readArchiveM4(Logika4M meter, byte nt, int partition, int channelMask, byte channel, M4ArchiveId archiveId,
            DateTime start, DateTime end, int maxRecords, out M4ArchiveRecord[] records, out DateTime next)
        {
            records = ReadArchive(archiveNames[(int)archiveId], start, end, maxRecords, true, out next).Select(r => new M4ArchiveRecord
            {
                dt = Wire.Time(r[0]),
                intervalMark = Wire.Time(r[1]),
                values = r.Skip(2).Select(Wire.Decode).ToArray()
            }).ToArray();
        }
    }
}

namespace Logika.Comms.Protocols.SPBus
{
    public class ArchiveDescriptorElement
    {
        public int ordinal;
        public int channel;
        public string eu;
        public string name;
    }

    public class ArchiveRecord
    {
        public DateTime time;
        public string value;
        public string eu;
    }

    public class SPBusProtocol : Protocol
    {
        public SPBusProtocol(bool packetMode)
        {
        }

        void read(IEnumerable<string> keys, out string[] values, out string[] eus)
        {
            string[] f = ReadKeys(keys);
            int n = (f.Length - 1) / 3;
            values = Enumerable.Range(0, n).Select(i => Wire.Text(f[1 + i * 3])).ToArray();
            eus = Enumerable.Range(0, n).Select(i => f[3 + i * 3]).ToArray();
        }

        public void readTags(byte? src, byte? nt, string password, int[] channels, int[] ordinals, out string[] values, out string[] eus)
        {
            read(ordinals.Select((x, i) => channels[i] + ":" + x), out values, out eus);
        }

        public void readIndexTags(byte? src, byte? nt, string password, int channel, int ordinal, int startIndex, int count,
            out string[] values, out string[] eus)
        {
            read(Enumerable.Range(startIndex, count).Select(i => channel + ":" + ordinal + ":" + i), out values, out eus);
        }

        // the meter's answer text: empty when written, its refusal otherwise
        public string writeTag(byte? src, byte? nt, string password, int channel, int ordinal, int? index, string value, bool oper)
        {
            string[] f = Write(channel, ordinal, index, value, oper);
            return f[0] == "OK" ? "" : f[2];
        }

        public ArchiveDescriptorElement[] readRecordsDescriptor(byte? src, byte? nt, string password, int archiveOrdinal)
        {
            string[] f = Ask("DESC", "#" + archiveOrdinal);
            return Enumerable.Range(0, (f.Length - 1) / 4).Select(i => new ArchiveDescriptorElement
            {
                ordinal = int.Parse(f[1 + i * 4]),
                channel = int.Parse(f[2 + i * 4]),
                eu = f[3 + i * 4],
                name = f[4 + i * 4]
            }).ToArray();
        }

        // the last record at or before time; previousTime is the record before it, DateTime.MinValue when none
        public string[] readArchiveRecord(byte? src, byte? nt, string password, int archiveOrdinal, DateTime time,
            out DateTime recordTime, out DateTime previousTime)
        {
            string[] r = ReadArchive("#" + archiveOrdinal, DateTime.MinValue, time, 1, false, out previousTime).FirstOrDefault();
            if (r == null)
            {
                recordTime = DateTime.MinValue;
                previousTime = DateTime.MinValue;
                return null;
            }
            recordTime = Wire.Time(r[0]);
            return r.Skip(2).Select(Wire.Text).ToArray();
        }

        // event records from end back towards start, newest first; previousTime is the record before the oldest returned
        public ArchiveRecord[] readArchive(byte? src, byte? nt, string password, int channel, int archiveOrdinal, DateTime start, DateTime end,
            out bool dataRead, out DateTime oldestTime, out DateTime previousTime)
        {
            var list = ReadArchive("#" + archiveOrdinal, start, end, 32, false, out previousTime).Select(r => new ArchiveRecord
            {
                time = Wire.Time(r[0]),
                value = Wire.Text(r[2]),
                eu = r.Length > 3 ? Wire.Text(r[3]) : ""
            }).ToArray();
            dataRead = list.Length > 0;
            oldestTime = dataRead ? list.Last().time : DateTime.MinValue;
            return list;
        }
    }
}
