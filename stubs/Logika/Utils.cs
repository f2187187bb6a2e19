// Stand-in for the Logika SDK's Logika.Utils: array formatting, ROT-N text rotation, enum descriptions.
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Logika.Utils
{
    public static class Extensions
    {
        public static string ArrayToString<T>(this T[] array, string separator)
        {
            return string.Join(separator, array.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture)));
        }

        public static string GetDescription(this Enum value)
        {
            var f = value.GetType().GetField(value.ToString());
            var a = f == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(f, typeof(DescriptionAttribute));
            return a?.Description ?? value.ToString();
        }
    }

    public static class Conversions
    {
        // rotates Latin letters within their 26 and digits within their 10; other characters stay
        public static string ROT_N(string text, int n)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c >= 'a' && c <= 'z')
                {
                    sb.Append(rot(c, 'a', 26, n));
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    sb.Append(rot(c, 'A', 26, n));
                }
                else if (c >= '0' && c <= '9')
                {
                    sb.Append(rot(c, '0', 10, n));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        static char rot(char c, char first, int size, int n)
        {
            return (char)(first + (((c - first + n) % size) + size) % size);
        }
    }
}
