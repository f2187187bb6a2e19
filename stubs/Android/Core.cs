// Stand-in for Mono.Android's Android.Runtime, Android.Manifest, Android.OS, Android.Util, Android.Content (.PM, .Res),
// Android.Net, Android.Provider, Android.Media, Android.Locations, Android.Text and Android.Graphics types that the app uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothPrivileged = "android.permission.BLUETOOTH_PRIVILEGED";
        }
    }
}

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();
        internal T Get<T>(string key, T def) => Map.TryGetValue(key, out var v) && v is T t ? t : def;
        public string GetString(string key) => Get<string>(key, null);
        public bool GetBoolean(string key) => Get(key, false);
        public long GetLong(string key) => Get(key, 0L);
        public string[] GetStringArray(string key) => Get<string[]>(key, null);
        public void PutString(string key, string value) { Map[key] = value; }
        public void PutLong(string key, long value) { Map[key] = value; }
        public void PutStringArray(string key, string[] value) { Map[key] = value; }
    }

    public enum BuildVersionCodes { O = 26, P = 28, R = 30 }

    public static class Build
    {
        /// <summary>
        /// Fixed strings here; Android reports the running device's values.
        /// </summary>
        public static string Brand => "phone";
        public static string Device => "phone";
        public static string Fingerprint => "phone/phone/phone:9/release-keys";
        public static string Hardware => "phone";
        public static string Model => "Phone";
        public static string Manufacturer => "Phone";
        public static string Product => "phone";

        public static class VERSION
        {
            /// <summary>
            /// Always reports API 28 (P), whatever the host; on Android this is the device's real
            /// API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(System.IO.Path.Combine(Phone.Current.DataDir, "sdcard"));
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg) { System.Diagnostics.Debug.WriteLine(tag + ": " + msg); return 0; }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels => Phone.ScreenWidth;
        public int HeightPixels => Phone.ScreenHeight;
    }
}

namespace Android.Content
{
    public interface IDialogInterface
    {
        void Cancel();
    }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public enum DialogButtonType { Positive = -1 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000 }

    public abstract class Context : Java.Lang.Object
    {
        public const string UsbService = "usb";
        public const string LayoutInflaterService = "layout_inflater";
        public const string InputMethodService = "input_method";
        public const string NotificationService = "notification";
        public const string LocationService = "location";

        public virtual Java.Lang.Object GetSystemService(string name) => Phone.Current.Service(this, name);
        public Resources Resources => Phone.Current.Resources;
        public string GetString(int resId) => Resources.GetString(resId);
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName => Application.Context.GetType().Namespace.ToLowerInvariant();
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public virtual void StartActivity(Intent intent) { Phone.Current.StartActivity(this, intent, -1); }
        public void SendBroadcast(Intent intent) { Phone.Current.Broadcast(intent); }
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Phone.Current.Preferences(name);

        /// <summary>
        /// Always returns null, even where Android would return a matching sticky broadcast intent.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { Phone.Current.Register(receiver, filter, this); return null; }
        public void UnregisterReceiver(BroadcastReceiver receiver) { Phone.Current.Register(receiver, null, this); }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public IntentFilter(string action) { Actions.Add(action); }
        public void AddAction(string action) { Actions.Add(action); }
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionCloseSystemDialogs = "android.intent.action.CLOSE_SYSTEM_DIALOGS";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        internal Type Component;
        Bundle extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public Bundle Extras => extras;
        Bundle Ex => extras ??= new Bundle();

        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        /// <summary>
        /// The MIME type is dropped here; Android stores it on the intent.
        /// </summary>
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; return this; }
        /// <summary>
        /// Categories and flags are ignored in this stub, while Android records them on the intent.
        /// </summary>
        public Intent AddCategory(string category) => this;
        public Intent AddFlags(ActivityFlags flags) => this;
        public Intent SetFlags(ActivityFlags flags) => this;
        public Intent PutExtra(string name, object value) { Ex.Map[name] = value; return this; }
        public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.Get(name, defaultValue);
        public string GetStringExtra(string name) => extras?.GetString(name);
        public Java.Lang.Object GetParcelableExtra(string name) => extras?.Get<Java.Lang.Object>(name, null);
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Deletes nothing and returns 0, unlike Android, which removes the matching rows and
        /// returns their count.
        /// </summary>
        public int Delete(Android.Net.Uri url, string where, string[] selectionArgs) => 0;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0 }
    public enum ScreenOrientation { Portrait = 1, Locked = 14 }
    public enum LaunchMode { SingleTop = 1 }

    [Flags]
    public enum PackageInfoFlags { }

    public class PackageInfo : Java.Lang.Object
    {
    }

    public class ResolveInfo : Java.Lang.Object
    {
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Always an empty list here; Android lists the activities that match the intent.
        /// </summary>
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) => new List<ResolveInfo>();
        /// <summary>
        /// Gives an empty PackageInfo for any name, where Android throws NameNotFoundException for
        /// a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => new PackageInfo();
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public XmlReader GetXml(int id) => XmlReader.Create(Phone.Current.Res.File("xml", id));
        public string GetString(int id) => Phone.Current.Res.String(Phone.Current.Res.Name("String", id));
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, IParcelable
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }

    public static class MediaStore
    {
        public static class Files
        {
            public static Android.Net.Uri GetContentUri(string volumeName) => Android.Net.Uri.Parse("content://media/" + volumeName + "/file");
        }
    }
}

namespace Android.Media
{
    public class MediaScannerConnection : Java.Lang.Object
    {
        public interface IOnScanCompletedListener
        {
            void OnScanCompleted(string path, Android.Net.Uri uri);
        }

        public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
        {
            foreach (var p in paths) Phone.Current.Post(() => callback?.OnScanCompleted(p, Android.Net.Uri.Parse("file://" + p)));
        }
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        /// <summary>
        /// Every provider counts as enabled here, unlike Android, which reflects the user's
        /// location settings.
        /// </summary>
        public bool IsProviderEnabled(string provider) => true;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { Null = 0, ClassText = 1, ClassNumber = 2, TextVariationVisiblePassword = 0x90 }

    public interface ISpanned : Java.Lang.ICharSequence
    {
    }

    sealed class Spanned : Java.Lang.Object, ISpanned
    {
        readonly string text;
        public Spanned(string text) { this.text = text; }
        public override string ToString() => text;
    }

    public static class Html
    {
        /// <summary>
        /// Only &lt;br&gt; becomes a line break and other tags are dropped without spans, while
        /// Android keeps formatting as spans and breaks at block tags like &lt;p&gt;.
        /// </summary>
        public static ISpanned FromHtml(string source) =>
            new Spanned(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(source ?? "", "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "")));
    }

    public class TextChangedEventArgs : EventArgs
    {
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        public Color(int r, int g, int b) { argb = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b; }
        public int ToArgb() => argb;
        public static Color Black => new Color(0, 0, 0);
        public static Color Gray => new Color(128, 128, 128);
        public static Color Green => new Color(0, 128, 0);
        public static Color LightYellow => new Color(255, 255, 224);
        public static Color White => new Color(255, 255, 255);
        public override string ToString() => argb == Green.argb ? "green" : argb == Gray.argb ? "gray" : "#" + argb.ToString("X8");
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal string Name;
        public override string ToString() => Name;
    }
}
