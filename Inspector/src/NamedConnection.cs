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
            return "{\"name\":\"" + name +
                "\",\"adr\":\"" + adr +
                "\",\"port\":\"" + port +
                "\",\"type\":\"" + type +
                "\",\"timeout\":\"" + timeout + "\"}";
        }
    }
}
