// Stand-in for the Logika SDK's Logika.Meters: meter models, channels, tags, archives and archive fields.
// The model data (channels, tags, archives, fields, units, NS texts) comes from meters.json (embedded).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Logika.Comms.Connections;

namespace Logika.Meters
{
    public enum TagKind { Info, Realtime, Write, Sys }

    public enum Tag6NodeType { _leaf, _array, _structure }

    public enum ImportantTag { Messages }

    public enum ChannelKind { Common, TV, Pipe, Consumer }

    public class ChannelDef
    {
        internal ChannelDef(Meter meter, string prefix, int start, int count, ChannelKind kind, string description)
        {
            Meter = meter;
            Prefix = prefix;
            Start = start;
            Count = count;
            Kind = kind;
            Description = description;
        }

        internal Meter Meter { get; }
        public string Prefix { get; }
        public int Start { get; }
        public int Count { get; }
        public ChannelKind Kind { get; }
        public string Description { get; }
    }

    public class Channel : ChannelDef
    {
        public Channel(ChannelDef cdef, int no)
            : base(cdef.Meter, cdef.Prefix, cdef.Start, cdef.Count, cdef.Kind, cdef.Description)
        {
            No = no;
        }

        public int No { get; }
        public string Name => Start == 0 && Count == 1 ? Prefix : Prefix + No;
    }

    public abstract class DataTagDef
    {
        public Meter Meter { get; protected set; }
        public ChannelDef ChannelDef { get; protected set; }
        public string Name { get; protected set; }
        public TagKind Kind { get; protected set; }
        public int Ordinal { get; protected set; }
        public string Description { get; protected set; }
        public Type ElementType { get; protected set; }
        internal string DisplayFormat { get; set; }
        internal string TypeCode { get; set; }
        internal string EU { get; set; }

        internal void Init(ChannelDef cd, string name, TagKind kind, int ordinal, string description, string typeCode, string displayFormat)
        {
            Meter = cd.Meter;
            ChannelDef = cd;
            Name = name;
            Kind = kind;
            Ordinal = ordinal;
            Description = description ?? "";
            TypeCode = typeCode;
            ElementType = MeterData.TypeOf(typeCode);
            DisplayFormat = displayFormat;
        }
    }

    public abstract class TagDef4 : DataTagDef
    {
        public string Units => EU;
    }

    public class TagDef4L : TagDef4 { }

    public class TagDef4M : TagDef4 { }

    public class DataTagDef6 : DataTagDef
    {
        public DataTagDef6(ChannelDef channel, Tag6NodeType nodeType, string name, string stdVar, TagKind kind, bool isBasicParam,
            int updateRate, int ordinal, string description, Type elementType, string dbType, int? index, int? count,
            string displayFormat, string range)
        {
            Init(channel, name, kind, ordinal, description, MeterData.CodeOf(elementType), string.IsNullOrEmpty(displayFormat) ? null : displayFormat);
            NodeType = nodeType;
            StdVar = stdVar;
            this.isBasicParam = isBasicParam;
            UpdateRate = updateRate;
            DbType = dbType;
            Index = index;
            Count = count;
        }

        public string Address => Ordinal.ToString("000") + (Index.HasValue ? "н" + Index.Value.ToString("00") : "");
        public int? Index { get; }
        public Tag6NodeType NodeType { get; }
        public int? Count { get; }
        public string StdVar { get; }
        public bool isBasicParam { get; }
        public int UpdateRate { get; }
        public string DbType { get; }
    }

    public abstract class Tag
    {
        protected Tag(DataTagDef def, ChannelDef cdef, int channelNo)
        {
            this.def = def;
            Channel = new Channel(cdef, channelNo);
        }

        public DataTagDef def { get; }
        public Channel Channel { get; }
        public virtual string Name => def.Name;
        public virtual int Ordinal => def.Ordinal;
        public virtual string Address => def is DataTagDef6 d6 ? d6.Address : def.Name;
        public virtual string Description => def.Description;
    }

    public class DataTag : Tag
    {
        public DataTag(DataTagDef def, int channelNo)
            : base(def, def.ChannelDef, channelNo)
        {
            Index = (def as DataTagDef6)?.Index;
            DisplayFormat = def.DisplayFormat;
        }

        public object Value { get; set; }
        public string EU { get; set; }
        public bool Oper { get; set; }
        public DateTime TimeStamp { get; set; }
        public int? Index { get; }
        public string DisplayFormat { get; }
    }

    public class DataTag6Container : Tag
    {
        public DataTag6Container(DataTagDef6 parentDef, int channelNo, DataTagDef6[] elementDefs)
            : base(parentDef, (parentDef ?? elementDefs[0]).ChannelDef, channelNo)
        {
            tags = elementDefs.Select(x => new DataTag(x, channelNo)).ToArray();
            first = elementDefs.Length > 0 ? elementDefs[0] : parentDef;
        }

        readonly DataTagDef6 first;
        public DataTag[] tags { get; }
        public override string Name => def?.Name ?? "";
        public override int Ordinal => (def ?? first).Ordinal;
        public override string Address => Ordinal.ToString("000");
        public override string Description => def?.Description ?? "";
    }

    public class TagsCollection
    {
        internal TagsCollection(DataTagDef[] all)
        {
            All = all;
        }

        public DataTagDef[] All { get; }

        public DataTagDef Find(string channelPrefix, string name)
        {
            return All.FirstOrDefault(x => x.ChannelDef.Prefix == channelPrefix && x.Name == name);
        }
    }

    public sealed class ArchiveType
    {
        ArchiveType(string name, string acronym, bool interval)
        {
            this.name = name;
            Acronym = acronym;
            IsIntervalArchive = interval;
        }

        readonly string name;
        public static readonly ArchiveType Hour = new ArchiveType("Hour", "Час", true);
        public static readonly ArchiveType Day = new ArchiveType("Day", "Сут", true);
        public static readonly ArchiveType Month = new ArchiveType("Month", "Мес", true);
        public static readonly ArchiveType Control = new ArchiveType("Control", "Контр", true);
        public static readonly ArchiveType ErrorsLog = new ArchiveType("ErrorsLog", "НС", false);
        public static readonly ArchiveType ParamsLog = new ArchiveType("ParamsLog", "Изм", false);
        internal static readonly ArchiveType[] All = { Hour, Day, Month, Control, ErrorsLog, ParamsLog };

        public string Acronym { get; }
        public bool IsIntervalArchive { get; }
        public bool IsServiceArchive => !IsIntervalArchive;
        public override string ToString() => name;
        internal static ArchiveType Parse(string s) => All.Single(x => x.name == s);
    }

    public class ArchiveDef
    {
        public Meter Meter { get; internal set; }
        public ArchiveType ArchiveType { get; internal set; }
        public ChannelDef ChannelDef { get; internal set; }
        public string Name { get; internal set; }
    }

    public class ArchiveDef6 : ArchiveDef
    {
        public int Ordinal { get; internal set; }
    }

    public class ArchiveFieldDef
    {
        public string Name { get; protected set; }
        public string Description { get; protected set; }
        public int Ordinal { get; protected set; }
        public ArchiveType ArchiveType { get; protected set; }
        public ChannelDef ChannelDef { get; protected set; }
        public string StdVar { get; protected set; }
        public Type ElementType { get; protected set; }
        public string DbType { get; protected set; }
        public string DisplayFormat { get; protected set; }
        internal string TypeCode { get; set; }
        internal string EU { get; set; }

        internal void Init(ChannelDef cd, ArchiveType at, string name, string description, int ordinal, string typeCode, string eu, string displayFormat)
        {
            ChannelDef = cd;
            ArchiveType = at;
            Name = name;
            Description = description;
            Ordinal = ordinal;
            TypeCode = typeCode;
            ElementType = MeterData.TypeOf(typeCode);
            DbType = ElementType?.Name;
            EU = eu;
            DisplayFormat = displayFormat;
        }
    }

    public class ArchiveFieldDef4 : ArchiveFieldDef
    {
        public string Units => EU;
    }

    public class ArchiveFieldDef6 : ArchiveFieldDef
    {
        internal ArchiveFieldDef6() { }

        public ArchiveFieldDef6(ChannelDef channelDef, ArchiveType archiveType, string name, string description, int ordinal,
            string stdVar, Type elementType, string dbType, string displayFormat)
        {
            Init(channelDef, archiveType, name, description, ordinal, MeterData.CodeOf(elementType), null, displayFormat);
            StdVar = stdVar;
            DbType = dbType;
        }
    }

    public abstract class Meter
    {
        public static readonly Meter[] SupportedMeters = { new TSPT941(), new TSPT943rev3(), new TLGK410(), new TSPT961() };
        public static readonly Logika4M SPT943rev3 = (Logika4M)FromTypeString("TSPT943rev3");
        public static readonly Logika4M LGK410 = (Logika4M)FromTypeString("TLGK410");

        protected Meter()
        {
            MeterData.Fill(this);
        }

        public string Caption { get; internal set; }
        public TagsCollection Tags { get; internal set; }
        public ChannelDef[] Channels { get; internal set; }
        public ArchiveDef[] Archives { get; internal set; }
        public ArchiveFieldDef[] ArchiveFields { get; internal set; }

        public static Meter FromTypeString(string typeName)
        {
            return SupportedMeters.FirstOrDefault(x => x.GetType().Name == typeName);
        }

        public Dictionary<ImportantTag, DataTag[]> GetWellKnownTags()
        {
            var ret = new Dictionary<ImportantTag, DataTag[]>();
            if (this is Logika4)
            {
                var eu = Tags.All.Where(x => x.ChannelDef.Start == 0 && x.Name.StartsWith("ЕИ/")).Select(x => new DataTag(x, 0)).ToArray();
                if (eu.Length > 0)
                {
                    ret.Add(ImportantTag.Messages, eu);
                }
            }
            return ret;
        }
    }

    public abstract class Logika4 : Meter
    {
        public BaudRate MaxBaudRate { get; internal set; }
        internal string[] NS { get; set; }

        // unit group ("[Q]") -> unit name, chosen by the ЕИ/x tags' codes
        public Dictionary<string, string> BuildEUDict(DataTag[] tags)
        {
            var dict = new Dictionary<string, string>();
            foreach (var g in MeterData.EU)
            {
                int code = 0;
                var t = tags?.FirstOrDefault(x => x.Name == "ЕИ/" + g.Key);
                if (t?.Value != null)
                {
                    int.TryParse(Convert.ToString(t.Value, CultureInfo.InvariantCulture), out code);
                }
                dict["[" + g.Key + "]"] = code >= 0 && code < g.Value.Length ? g.Value[code] : "?";
            }
            return dict;
        }

        public static string getEU(Dictionary<string, string> dict, string units)
        {
            if (units == null)
            {
                return "";
            }
            return dict != null && dict.TryGetValue(units, out var eu) ? eu : units;
        }

        public string GetNSDescription(int n)
        {
            return n >= 0 && n < NS.Length && NS[n] != "" ? NS[n] : "нештатная ситуация " + n;
        }
    }

    public abstract class Logika4L : Logika4 { }

    public abstract class Logika4M : Logika4 { }

    public abstract class Logika6 : Meter { }

    public class TSPT941 : Logika4L { }

    public class TSPT943rev3 : Logika4M { }

    public class TLGK410 : Logika4M { }

    public class TSPT961 : Logika6 { }

    // Loads meters.json into the model objects
    static class MeterData
    {
        static readonly JsonElement root = JsonDocument.Parse(typeof(MeterData).Assembly.GetManifestResourceStream("meters.json")).RootElement;
        internal static readonly Dictionary<string, string[]> EU = root.GetProperty("eu").EnumerateObject()
            .ToDictionary(x => x.Name, x => x.Value.EnumerateArray().Select(v => v.GetString()).ToArray());

        static readonly string[] codes = { "s", "i", "u", "f", "b", "a" };
        static readonly Type[] types = { typeof(string), typeof(int), typeof(uint), typeof(double), typeof(byte[]), typeof(int[]) };

        internal static Type TypeOf(string code) => code == null ? null : types[Array.IndexOf(codes, code)];

        internal static string CodeOf(Type t) => t == null ? "s" : codes[Array.IndexOf(types, t)];

        // an optional column: null when missing or empty
        static string S(JsonElement row, int i) => row.GetArrayLength() > i && row[i].GetString() != "" ? row[i].GetString() : null;

        internal static void Fill(Meter m)
        {
            var md = root.GetProperty("meters").GetProperty(m.GetType().Name);
            m.Caption = md.GetProperty("caption").GetString();
            m.Channels = md.GetProperty("channels").EnumerateArray().Select(r => new ChannelDef(m, r[0].GetString(), r[1].GetInt32(),
                r[2].GetInt32(), Enum.Parse<ChannelKind>(r[3].GetString()), r[4].GetString())).ToArray();
            ChannelDef ch(JsonElement r, int i = 0) => m.Channels.Single(x => x.Prefix == r[i].GetString());

            var tags = new List<DataTagDef>();
            foreach (var r in md.GetProperty("tags").EnumerateArray())
            {
                var kind = Enum.Parse<TagKind>(r[3].GetString());
                string fmt = S(r, 7);
                DataTagDef d;
                if (m is Logika6)
                {
                    string node = S(r, 8) ?? "l";
                    int? n = r.GetArrayLength() > 9 ? r[9].GetInt32() : null;
                    var nt = node == "a" ? Tag6NodeType._array : node == "s" ? Tag6NodeType._structure : Tag6NodeType._leaf;
                    d = new DataTagDef6(ch(r), nt, r[2].GetString(), null, kind, kind == TagKind.Write, 0, r[1].GetInt32(), r[6].GetString(),
                        TypeOf(r[4].GetString()), TypeOf(r[4].GetString()).Name, node == "a" ? null : n, node == "a" ? n : null, fmt, "");
                }
                else
                {
                    d = m is Logika4L ? new TagDef4L() : new TagDef4M();
                    d.Init(ch(r), r[2].GetString(), kind, r[1].GetInt32(), r[6].GetString(), r[4].GetString(), fmt);
                }
                d.EU = r[5].GetString();
                tags.Add(d);
            }
            m.Tags = new TagsCollection(tags.ToArray());

            m.Archives = md.GetProperty("archives").EnumerateArray().Select(r =>
            {
                var a = m is Logika6 ? new ArchiveDef6 { Ordinal = r[3].GetInt32() } : new ArchiveDef();
                a.Meter = m;
                a.ArchiveType = ArchiveType.Parse(r[0].GetString());
                a.ChannelDef = ch(r, 1);
                a.Name = r[2].GetString();
                return a;
            }).ToArray();

            m.ArchiveFields = md.GetProperty("fields").EnumerateArray().SelectMany(r => r[0].GetString().Split(',').Select(at =>
            {
                ArchiveFieldDef f = m is Logika6 ? new ArchiveFieldDef6() : new ArchiveFieldDef4();
                f.Init(ch(r, 1), ArchiveType.Parse(at), r[2].GetString(), r[6].GetString(), r[3].GetInt32(), r[4].GetString(),
                    r[5].GetString(), S(r, 7));
                return f;
            })).ToArray();

            if (m is Logika4 m4)
            {
                m4.MaxBaudRate = (BaudRate)md.GetProperty("maxBaud").GetInt32();
                m4.NS = root.GetProperty("ns").EnumerateArray().Select(x => x.GetString()).ToArray();
            }
        }
    }
}
