// Stand-in for Mono.Android's Java.Lang, Java.IO and Java.Util types that the app uses.
using System;
using System.IO;

namespace Java.Lang
{
    public interface ICharSequence
    {
    }

    public class Object
    {
        public static implicit operator Object(int value) => new Integer(value);
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => value;
    }

    public sealed class Integer : Object, IConvertible
    {
        readonly int value;
        public Integer(int value) { this.value = value; }
        public override string ToString() => value.ToString();
        IConvertible C => value;
        TypeCode IConvertible.GetTypeCode() => TypeCode.Int32;
        bool IConvertible.ToBoolean(IFormatProvider p) => C.ToBoolean(p);
        byte IConvertible.ToByte(IFormatProvider p) => C.ToByte(p);
        char IConvertible.ToChar(IFormatProvider p) => C.ToChar(p);
        DateTime IConvertible.ToDateTime(IFormatProvider p) => C.ToDateTime(p);
        decimal IConvertible.ToDecimal(IFormatProvider p) => C.ToDecimal(p);
        double IConvertible.ToDouble(IFormatProvider p) => C.ToDouble(p);
        short IConvertible.ToInt16(IFormatProvider p) => C.ToInt16(p);
        int IConvertible.ToInt32(IFormatProvider p) => value;
        long IConvertible.ToInt64(IFormatProvider p) => value;
        sbyte IConvertible.ToSByte(IFormatProvider p) => C.ToSByte(p);
        float IConvertible.ToSingle(IFormatProvider p) => value;
        string IConvertible.ToString(IFormatProvider p) => value.ToString(p);
        object IConvertible.ToType(Type t, IFormatProvider p) => C.ToType(t, p);
        ushort IConvertible.ToUInt16(IFormatProvider p) => C.ToUInt16(p);
        uint IConvertible.ToUInt32(IFormatProvider p) => C.ToUInt32(p);
        ulong IConvertible.ToUInt64(IFormatProvider p) => C.ToUInt64(p);
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) { Path = pathname; }
        public string Path { get; }
        /// <summary>
        /// This stub's AbsolutePath also resolves "." and ".." segments, unlike Java's
        /// getAbsolutePath, which leaves them in the path.
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);

        public bool Mkdirs()
        {
            if (Exists()) return false;
            try { Directory.CreateDirectory(Path); return true; }
            catch (IOException) { return false; }
        }

        public bool Mkdir()
        {
            // Here Directory.CreateDirectory can throw when the folder cannot be made, while
            // Java's mkdir returns false instead.
            if (Exists() || !Directory.Exists(System.IO.Path.GetDirectoryName(AbsolutePath))) return false;
            Directory.CreateDirectory(Path);
            return true;
        }

        public bool CreateNewFile()
        {
            if (Exists()) return false;
            System.IO.File.WriteAllBytes(Path, new byte[0]);
            return true;
        }

        public bool Delete()
        {
            if (System.IO.File.Exists(Path)) System.IO.File.Delete(Path);
            else if (Directory.Exists(Path) && Directory.GetFileSystemEntries(Path).Length == 0) Directory.Delete(Path);
            else return false;
            return true;
        }

        public override string ToString() => Path;
    }

    public class DataInputStream : Java.Lang.Object
    {
        readonly Stream stream;
        public DataInputStream(Stream stream) { this.stream = stream; }
        public int Available() => stream is Android.Host.SocketStream s ? s.Available : stream.CanSeek ? (int)(stream.Length - stream.Position) : 0;
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid guid;
        UUID(Guid guid) { this.guid = guid; }
        /// <summary>
        /// A malformed string throws FormatException in this stub, unlike Java's UUID.fromString,
        /// which throws IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string name) => new UUID(Guid.Parse(name));
        public override string ToString() => guid.ToString();
    }
}
