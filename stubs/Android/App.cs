// Stand-in for Mono.Android's Android.App (application, activities, dialogs, notifications), shared preferences,
// and Xamarin.Android.Support's V4 App/Content and V7 App/Content.Res types that the app uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public Type ParentActivity { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
    }

    public class Application : Context
    {
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }
        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public static Context Context => Phone.Current.App;
        public static SynchronizationContext SynchronizationContext => Phone.Current.Sync;
    }

    public class Activity : Context
    {
        internal readonly Window Decor = new Window();
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode;
        internal Intent ResultData;
        internal bool Finishing, Resumed;
        string title;

        public Intent Intent { get; set; }
        public string Title { get => title ?? GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? GetType().Name; set => title = value; }
        public void SetTitle(string title) { Title = title; }
        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }
        public virtual bool OnContextItemSelected(IMenuItem item) => false;
        public virtual void OnBackPressed() { Finish(); }

        internal void Create() => OnCreate(null);

        internal void Resume()
        {
            if (Resumed || Finishing) return;
            Resumed = true;
            OnResume();
        }

        internal void Pause()
        {
            if (!Resumed) return;
            Resumed = false;
            OnPause();
        }

        internal void Destroy() => OnDestroy();
        internal void Result(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public void SetContentView(int layoutResID) { SetContentView(LayoutInflater.Inflate(layoutResID, null)); }
        public void SetContentView(View view) { Decor.SetContent(view); }
        public View FindViewById(int id) => Decor.Content?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public void RunOnUiThread(Action action) { Phone.Current.RunOnUi(action); }
        public void StartActivityForResult(Intent intent, int requestCode) { Phone.Current.StartActivity(this, intent, requestCode); }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }
        public void Finish() { Phone.Current.Finish(this); }
        public void RegisterForContextMenu(View view) { view.ContextMenuOwner = this; }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        internal readonly Window Decor = new Window();
        bool created;

        public Dialog(Context context) { Context = context; }
        public Context Context { get; }
        public Window Window => Decor;
        internal bool Cancelable = true;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        /// <summary>
        /// This stub always returns true and changes nothing, unlike Android, which returns whether
        /// the window feature was enabled.
        /// </summary>
        public bool RequestWindowFeature(int featureId) => true;
        public void SetContentView(int layoutResID) { SetContentView(new LayoutInflater(Context).Inflate(layoutResID, null)); }
        public void SetContentView(View view) { Decor.SetContent(view); }
        public View FindViewById(int id) => Decor.Content?.FindViewById(id);

        public void Show()
        {
            if (!created)
            {
                created = true;
                OnCreate(null);
            }
            Phone.Current.ShowDialog(this);
        }

        public void Dismiss() { Phone.Current.DismissDialog(this); }
        /// <summary>
        /// This stub only dismisses, unlike Android, where Cancel also runs the dialog's cancel
        /// listener.
        /// </summary>
        public void Cancel() { Dismiss(); }
    }

    public class AlertDialog : Dialog
    {
        internal string TitleText, Message;
        internal readonly Button[] Buttons = new Button[3];

        AlertDialog(Context context) : base(context)
        {
            Decor.SetContent(new LinearLayout(context) { Orientation = Orientation.Vertical });
        }

        public Button GetButton(int whichButton) => Buttons[-1 - whichButton];

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog d;
            public Builder(Context context) { d = new AlertDialog(context); }
            public Builder SetTitle(string title) { d.TitleText = title; return this; }
            public Builder SetMessage(string message) { d.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { d.Cancelable = cancelable; return this; }
            public Builder SetView(View view) { ((ViewGroup)d.Decor.Content).AddView(view); return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-1, text, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-2, text, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(-3, text, handler);
            public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) => Button(-2, text, (s, e) => listener?.OnClick(d, e.Which));
            public AlertDialog Create() => d;

            Builder Button(int which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                var b = new Button(d.Context) { Text = text };
                b.Click += (s, e) =>
                {
                    handler?.Invoke(d, new DialogClickEventArgs(which));
                    d.Dismiss();
                };
                d.Buttons[-1 - which] = b;
                return this;
            }
        }
    }

    public enum NotificationImportance { Default = 3, Max = 5 }

    public class NotificationChannel : Java.Lang.Object
    {
        internal readonly string Id;
        /// <summary>
        /// This stub keeps only the id and drops the name and importance, which Android stores on
        /// the channel.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }
        public string Description { get; set; }
        public int LightColor { get; set; }
        public void EnableLights(bool lights) { }
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title, Text;
        internal bool AutoCancel;
        internal PendingIntent ContentIntent;
        internal readonly List<(string Title, PendingIntent Intent)> Actions = new List<(string, PendingIntent)>();
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal readonly Dictionary<int, Notification> Active = new Dictionary<int, Notification>();
        internal readonly HashSet<string> Channels = new HashSet<string>();
        public void CreateNotificationChannel(NotificationChannel channel) { Channels.Add(channel.Id); }
        public void Notify(int id, Notification notification) { lock (Active) Active[id] = notification; }
        public void Cancel(int id) { lock (Active) Active.Remove(id); }

        public Android.Service.Notification.StatusBarNotification[] GetActiveNotifications()
        {
            lock (Active) return Active.Select(x => new Android.Service.Notification.StatusBarNotification(x.Key, x.Value)).ToArray();
        }
    }

    [Flags]
    public enum PendingIntentFlags { CancelCurrent = 0x10000000 }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly Context context;
        readonly Intent intent;
        readonly bool broadcast;
        PendingIntent(Context context, Intent intent, bool broadcast) { this.context = context; this.intent = intent; this.broadcast = broadcast; }
        /// <summary>
        /// This stub ignores requestCode and flags, so CancelCurrent does not cancel an earlier
        /// matching intent as it does on Android.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, false);
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, true);

        internal void Send()
        {
            if (broadcast) Phone.Current.Broadcast(intent);
            else Phone.Current.StartActivity(context, intent, -1);
        }
    }
}

namespace Android.Service.Notification
{
    public class StatusBarNotification : Java.Lang.Object
    {
        internal StatusBarNotification(int id, Android.App.Notification notification) { Id = id; Notification = notification; }
        public int Id { get; }
        public Android.App.Notification Notification { get; }
    }
}

namespace Android.Media
{
    public class AudioAttributes : Java.Lang.Object
    {
    }
}

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        void Apply();
    }

    // Kept as shared_prefs/NAME.xml (Android's own format) in the phone's data folder.
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal SharedPreferences(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                foreach (var e in XDocument.Load(path).Root.Elements("string")) values[(string)e.Attribute("name")] = e.Value;
            }
        }

        public string GetString(string key, string defValue) { lock (values) return values.TryGetValue(key, out var v) ? v : defValue; }
        /// <summary>
        /// In this stub the editor is the preferences object itself, so a PutString is seen by
        /// GetString at once. On Android, edits stay in the editor until Apply or Commit.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;
        public ISharedPreferencesEditor PutString(string key, string value) { lock (values) values[key] = value; return this; }

        public void Apply()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // This stub writes the file synchronously, while Android's Apply updates memory at
            // once and writes to disk in the background.
            lock (values) new XDocument(new XElement("map", values.Select(x => new XElement("string", new XAttribute("name", x.Key), x.Value)))).Save(path);
        }
    }

}

namespace Android.Support.V4.App
{
    using Android.App;
    using View = Android.Views.View;

    public class Fragment : Java.Lang.Object
    {
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnHiddenChanged(bool hidden) { }
        public virtual void OnSaveInstanceState(Bundle outState) { }
        public virtual void OnDestroy() { }
        public FragmentActivity Activity { get; internal set; }
        internal View View;
        internal bool IsAdded, IsHidden;
        public bool IsVisible => IsAdded && !IsHidden && View != null && View.IsShown;
        internal int ContainerId;
        internal bool Created;
    }

    public class FragmentManager : Java.Lang.Object
    {
        public const int PopBackStackInclusive = 1;
        readonly Activity owner;
        internal readonly List<Fragment> Added = new List<Fragment>();
        internal readonly List<FragmentTransaction> BackStack = new List<FragmentTransaction>();
        internal FragmentManager(Activity owner) { this.owner = owner; }

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        public Fragment FindFragmentById(int id) => Added.LastOrDefault(f => f.ContainerId == id);

        public bool PopBackStackImmediate(string name, int flags)
        {
            if (BackStack.Count == 0) return false;
            int stop = name == null ? ((flags & PopBackStackInclusive) != 0 ? 0 : BackStack.Count - 1) : BackStack.FindLastIndex(t => t.Name == name) + ((flags & PopBackStackInclusive) != 0 ? 0 : 1);
            if (stop < 0 || stop >= BackStack.Count) return false;
            while (BackStack.Count > stop)
            {
                var t = BackStack[BackStack.Count - 1];
                BackStack.RemoveAt(BackStack.Count - 1);
                t.Run(true);
            }
            return true;
        }

        internal void Attach(Fragment f, int containerId)
        {
            var container = (ViewGroup)owner.FindViewById(containerId);
            if (!f.Created)
            {
                f.Created = true;
                f.OnCreate(null);
            }
            f.ContainerId = containerId;
            f.Activity = (FragmentActivity)owner;
            f.IsAdded = true;
            Added.Add(f);
            f.View = f.OnCreateView(new LayoutInflater(owner), container, null);
            if (f.View != null)
            {
                f.View.Fragment = f;
                f.View.Visibility = f.IsHidden ? ViewStates.Gone : ViewStates.Visible;
                container.AddView(f.View);
            }
        }

        internal void Detach(Fragment f)
        {
            Added.Remove(f);
            f.IsAdded = false;
            if (f.View != null) (f.View.Parent as ViewGroup)?.RemoveView(f.View);
            f.View = null;
        }

        internal void SetHidden(Fragment f, bool hidden)
        {
            if (f.IsHidden == hidden) return;
            f.IsHidden = hidden;
            if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            f.OnHiddenChanged(hidden);
        }

        internal void SaveState()
        {
            foreach (var f in Added.ToList()) f.OnSaveInstanceState(new Bundle());
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager fm;
        readonly List<(char Op, int Container, Fragment F)> ops = new List<(char, int, Fragment)>();
        bool toBackStack;
        internal string Name;
        internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }

        public FragmentTransaction Add(int containerViewId, Fragment fragment) { ops.Add(('a', containerViewId, fragment)); return this; }
        public FragmentTransaction Remove(Fragment fragment) { ops.Add(('r', fragment.ContainerId, fragment)); return this; }
        public FragmentTransaction Hide(Fragment fragment) { ops.Add(('h', 0, fragment)); return this; }
        public FragmentTransaction AddToBackStack(string name) { toBackStack = true; Name = name; return this; }

        public int Commit()
        {
            Phone.Current.Post(() =>
            {
                Run(false);
                if (toBackStack) fm.BackStack.Add(this);
            });
            return toBackStack ? fm.BackStack.Count : -1;
        }

        internal void Run(bool reverse)
        {
            foreach (var (op, container, f) in reverse ? Enumerable.Reverse(ops) : ops)
            {
                char o = reverse ? (op == 'a' ? 'r' : op == 'r' ? 'a' : op == 'h' ? 's' : 'h') : op;
                if (o == 'a') fm.Attach(f, container);
                else if (o == 'r')
                {
                    // a fragment removed for good (not kept by the back stack) is destroyed
                    fm.Detach(f);
                    if (reverse || !toBackStack) f.OnDestroy();
                }
                else fm.SetHidden(f, o == 'h');
            }
        }
    }

    public class FragmentActivity : Activity
    {
        FragmentManager fm;
        public FragmentManager SupportFragmentManager => fm ??= new FragmentManager(this);

        protected override void OnDestroy()
        {
            foreach (var f in SupportFragmentManager.Added.ToList()) f.OnDestroy();
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            if (!SupportFragmentManager.PopBackStackImmediate(null, 0)) base.OnBackPressed();
        }
    }

    /// <summary>
    /// In this stub RequestPermissions does nothing and OnRequestPermissionsResult is never called.
    /// Android shows the request to the user and then reports the result to the activity.
    /// </summary>
    public static class ActivityCompat
    {
        // Every permission is granted when the app is installed, so a request has nothing to ask.
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) { }
    }

    public class NotificationCompat : Java.Lang.Object
    {
        public class Style : Java.Lang.Object
        {
        }

        public class BigTextStyle : Style
        {
            public BigTextStyle BigText(string cs) => this;
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();
            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            /// <summary>
            /// In this stub the ongoing flag, small icon, style and lights are ignored, as is the
            /// channel id, while Android puts them on the built notification.
            /// </summary>
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetStyle(Style style) => this;
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetLights(int argb, int onMs, int offMs) => this;
            public Builder AddAction(int icon, string title, PendingIntent intent) { n.Actions.Add((title, intent)); return this; }
            public Notification Build() => n;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// This stub returns Granted for any permission, while Android reports the real grant
        /// state.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
        public static Drawable GetDrawable(Context context, int id) => Phone.Current.Res.Drawable(id);
    }
}

namespace Android.Support.V7.App
{
    using Android.App;

    public class ActionBar : Java.Lang.Object
    {
        internal bool HomeAsUp;
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { HomeAsUp = showHomeAsUp; }
    }

    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        public ActionBar SupportActionBar { get; } = new ActionBar();

        public virtual bool OnSupportNavigateUp()
        {
            if (GetType().GetCustomAttribute<ActivityAttribute>()?.ParentActivity == null) return false;
            Finish();
            return true;
        }
    }

    public static class AppCompatDelegate
    {
        /// <summary>
        /// In this stub this is a plain flag with no effect, unlike Android, where it enables
        /// loading vector drawables from resources through the compat library.
        /// </summary>
        public static bool CompatVectorFromResourcesEnabled { get; set; }
    }
}

namespace Android.Support.V7.Content.Res
{
    public static class AppCompatResources
    {
        public static Drawable GetDrawable(Context context, int resId) => Phone.Current.Res.Drawable(resId);
    }
}
