/*
 * Stores a named network endpoint (address, port, type, timeout) and renders it either as a
 * display string or as a JSON object built by hand.
 */
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Inspector
{
    public class NamedConnection
    {
        public string name { get; set; }
        public string adr { get; set; }
        public int port { get; set; }
        public string type { get; set; }
        public int timeout { get; set; }
        string getFullIP()
        {
            return adr + ":" + port;
        }

        public override string ToString()
        {
            return name + " / " + getFullIP();
        }
        public string SerializeJson()
        {
            // Port and timeout are written as quoted strings, and type is inserted without
            // escaping, unlike name and adr.
            return "{\"name\":\"" + escape(name) +
                "\",\"adr\":\"" + escape(adr) +
                "\",\"port\":\"" + port +
                "\",\"type\":\"" + type +
                "\",\"timeout\":\"" + timeout + "\"}";
        }

        // строка внутри кавычек JSON: обратная косая черта и кавычка экранируются
        static string escape(string s)
        {
            // Backslashes are doubled before quotes, so a"b becomes a\"b without the added
            // backslash being doubled again; null input yields null, which concatenation writes as
            // nothing.
            return s?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
