// The host side of the Android stand-in: plays the phone that runs the app (UI thread, activity stack, windows,
// layout inflation from the app's resources, broadcasts, virtual USB/Bluetooth devices) and reads its screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Hardware.Usb;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    public enum BluetoothMode { On, Off, None }

    public sealed class Phone : IDisposable
    {
        internal static Phone Current;
        internal const int ScreenWidth = 1080, ScreenHeight = 1920;
        internal const float Density = 3;
        const int ContentHeight = ScreenHeight - 72 - 168;

        readonly Thread ui;
        readonly Queue<Action> queue = new Queue<Action>();
        bool stopping, busy, dirty, inLayout;
        DateTime lastWork = DateTime.UtcNow;
        readonly List<Activity> stack = new List<Activity>();
        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly List<string> toasts = new List<string>(), events = new List<string>();
        readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        readonly Dictionary<string, ISharedPreferences> prefs = new Dictionary<string, ISharedPreferences>();
        readonly UsbManager usb = new UsbManager();
        readonly BluetoothAdapter bt = new BluetoothAdapter();
        readonly NotificationManager notifications = new NotificationManager();
        readonly Android.Views.InputMethods.InputMethodManager ime = new Android.Views.InputMethods.InputMethodManager();
        UsbDevice unplugged;
        Menu contextMenu;
        Activity contextOwner;
        int shownToasts;

        internal Application App;
        internal Res Res;
        internal readonly Android.Content.Res.Resources Resources = new Android.Content.Res.Resources();
        internal readonly SynchronizationContext Sync;

        public Phone(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            Current = this;
            Sync = new UiContext(this);
            ui = new Thread(Loop) { IsBackground = true, Name = "main" };
            ui.Start();
        }

        public string DataDir { get; }
        public BluetoothMode Bluetooth { get; set; } = BluetoothMode.On;
        public string NextScan { get; set; }
        public Activity CurrentActivity { get { lock (stack) return stack.LastOrDefault(); } }
        public IReadOnlyList<string> Toasts { get { lock (toasts) return toasts.ToList(); } }
        internal BluetoothAdapter Adapter => Bluetooth == BluetoothMode.None ? null : bt;

        public void AddBluetoothDevice(string name, string address, bool bonded, int tcpPort) { bt.Devices.Add(new BluetoothDevice(name, address, bonded, tcpPort)); }

        public void PlugUsb(int vendorId, int productId, string manufacturer, string product, int tcpPort)
        {
            UnplugUsb();
            var d = new UsbDevice(vendorId, productId, manufacturer, product, tcpPort);
            usb.Plugged = d;
            Broadcast(new Intent(UsbManager.ActionUsbDeviceAttached).PutExtra(UsbManager.ExtraDevice, d));
        }

        public void UnplugUsb()
        {
            var d = usb.Plugged;
            if (d == null) return;
            usb.Plugged = null;
            unplugged = d;
            d.Detach();
            Broadcast(new Intent(UsbManager.ActionUsbDeviceDetached).PutExtra(UsbManager.ExtraDevice, d));
        }

        public void PlugUsbAgain()
        {
            var d = unplugged;
            if (d != null && usb.Plugged == null) PlugUsb(d.VendorId, d.ProductId, d.Manufacturer, d.Product, d.Port);
        }

        // Creates the [Application] class as Android does and starts the launcher activity.
        public void Launch(Assembly app)
        {
            Invoke(() =>
            {
                var types = app.GetTypes();
                var appType = types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
                var main = types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                Res = new Res(app, (appType ?? main).Namespace);
                App = (Application)Activator.CreateInstance(appType ?? typeof(Application), IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                App.OnCreate();
                StartActivity(App, new Intent(App, main).SetAction(Intent.ActionMain), -1);
            });
            Settle();
        }

        public string Execute(string command)
        {
            command = (command ?? "").Trim();
            string error = null;
            if (command.StartsWith("wait"))
            {
                Thread.Sleep(int.TryParse(command.Substring(4).Trim(), out int ms) ? ms : 0);
            }
            else
            {
                Invoke(() => error = Run(command));
            }
            Settle();
            return (error != null ? "! " + error + "\n" : "") + Dump();
        }

        public string Dump()
        {
            string s = null;
            Invoke(() => s = BuildDump());
            return s;
        }

        public void Dispose()
        {
            Invoke(() =>
            {
                List<Activity> all;
                lock (stack) all = Enumerable.Reverse(stack).ToList();
                foreach (var a in all)
                {
                    a.Pause();
                    a.Destroy();
                }
                lock (stack) stack.Clear();
                App?.OnTerminate();
            });
            lock (queue)
            {
                stopping = true;
                Monitor.PulseAll(queue);
            }
            ui.Join(2000);
            usb.Plugged?.Detach();
        }

        // ---- UI thread

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(Sync);
            while (true)
            {
                Action a = null;
                lock (queue)
                {
                    while (queue.Count == 0 && !dirty && !stopping) Monitor.Wait(queue);
                    if (stopping) return;
                    if (queue.Count > 0)
                    {
                        a = queue.Dequeue();
                        busy = true;
                    }
                }
                if (a != null)
                {
                    Guard(a);
                    lock (queue)
                    {
                        busy = false;
                        lastWork = DateTime.UtcNow;
                    }
                }
                else
                {
                    LayoutPass();
                }
            }
        }

        void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                lock (events) events.Add("! crash: " + e.GetType().Name + ": " + e.Message);
                Console.Error.WriteLine(e);
            }
        }

        internal void Post(Action action)
        {
            lock (queue)
            {
                if (stopping) return;
                queue.Enqueue(action);
                Monitor.Pulse(queue);
            }
        }

        internal void RunOnUi(Action action)
        {
            if (Thread.CurrentThread == ui) action();
            else Post(action);
        }

        internal void Invoke(Action action)
        {
            if (Thread.CurrentThread == ui)
            {
                Guard(action);
                return;
            }
            if (stopping) return;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { Guard(action); }
                    finally { done.Set(); }
                });
                done.Wait(TimeSpan.FromSeconds(60));
            }
        }

        // Runs until the UI has had no work for 200 ms (at most a few seconds while the app keeps it busy).
        void Settle()
        {
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < TimeSpan.FromSeconds(5))
            {
                lock (queue)
                {
                    if (stopping || (queue.Count == 0 && !busy && !dirty && DateTime.UtcNow - lastWork >= TimeSpan.FromMilliseconds(200))) return;
                }
                Thread.Sleep(10);
            }
        }

        internal static void Invalidate()
        {
            var p = Current;
            if (p == null || (p.inLayout && Thread.CurrentThread == p.ui)) return;
            lock (p.queue)
            {
                p.dirty = true;
                Monitor.Pulse(p.queue);
            }
        }

        IEnumerable<(View Root, int Width, int Height)> Windows()
        {
            var a = CurrentActivity;
            if (a?.Decor.Content != null) yield return (a.Decor.Content, ScreenWidth, ContentHeight);
            foreach (var d in DialogList())
            {
                var c = d.Decor.Content;
                int w = d.Decor.LayoutWidth > 0 ? d.Decor.LayoutWidth : ScreenWidth * 9 / 10;
                if (c != null) yield return (c, w, Math.Min(ScreenHeight, c.HeightFor(w, 0)));
            }
        }

        // Lays out the shown windows, then calls the global-layout listeners of their views.
        void LayoutPass()
        {
            lock (queue) dirty = false;
            var roots = new List<View>();
            inLayout = true;
            try
            {
                Guard(() =>
                {
                    foreach (var w in Windows().ToList())
                    {
                        roots.Add(w.Root);
                        w.Root.Arrange(w.Width, w.Height);
                    }
                });
            }
            finally
            {
                inLayout = false;
            }
            foreach (var v in roots.SelectMany(r => Descendants(r, false)).ToList())
            {
                var listeners = v.Observer?.Listeners.ToList();
                if (listeners != null) foreach (var l in listeners) Guard(l.OnGlobalLayout);
            }
        }

        internal static IEnumerable<View> Descendants(View v, bool gone = true)
        {
            if (v == null || (!gone && v.Visibility == ViewStates.Gone)) yield break;
            yield return v;
            if (v is ViewGroup g) foreach (var c in g.Children) foreach (var d in Descendants(c, gone)) yield return d;
        }

        // ---- system services

        internal Java.Lang.Object Service(Context context, string name)
        {
            switch (name)
            {
                case Context.UsbService: return usb;
                case Context.LayoutInflaterService: return new LayoutInflater(context);
                case Context.InputMethodService: return ime;
                case Context.NotificationService: return notifications;
                case Context.LocationService: return new Android.Locations.LocationManager();
                default: return null;
            }
        }

        internal ISharedPreferences Preferences(string name)
        {
            lock (prefs)
            {
                if (!prefs.TryGetValue(name, out var p)) prefs[name] = p = new SharedPreferences(Path.Combine(DataDir, "shared_prefs", name + ".xml"));
                return p;
            }
        }

        internal void Register(BroadcastReceiver receiver, IntentFilter filter, Context context)
        {
            lock (receivers)
            {
                if (filter == null) receivers.RemoveAll(r => r.Receiver == receiver);
                else receivers.Add((receiver, filter, context));
            }
        }

        internal void Broadcast(Intent intent)
        {
            Post(() =>
            {
                if (intent.Component != null)
                {
                    ((BroadcastReceiver)Activator.CreateInstance(intent.Component, true)).OnReceive(App, intent);
                    return;
                }
                List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> rs;
                lock (receivers) rs = receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
                foreach (var r in rs) r.Receiver.OnReceive(r.Context, intent);
            });
        }

        internal void AddToast(string text) { lock (toasts) toasts.Add(text); }

        // ---- activities and dialogs

        internal void StartActivity(Context from, Intent intent, int requestCode)
        {
            var caller = from as Activity;
            if (intent.Component != null && typeof(Activity).IsAssignableFrom(intent.Component))
            {
                Post(() =>
                {
                    var a = (Activity)Activator.CreateInstance(intent.Component);
                    a.Intent = intent;
                    a.Caller = caller;
                    a.RequestCode = requestCode;
                    var prev = CurrentActivity;
                    prev?.Pause();
                    (prev as Android.Support.V4.App.FragmentActivity)?.SupportFragmentManager.SaveState();
                    lock (stack) stack.Add(a);
                    a.Create();
                    a.Resume();
                    Invalidate();
                });
            }
            else if (intent.Action == BluetoothAdapter.ActionRequestEnable)
            {
                // The system's "turn Bluetooth on?" screen, answered yes.
                Post(() =>
                {
                    // Android shows a system prompt here and passes the user's choice back through
                    // onActivityResult, but this stub never asks. It turns Off into On and reports
                    // Ok. It reports Canceled only when the mode is None.
                    if (Bluetooth == BluetoothMode.Off) Bluetooth = BluetoothMode.On;
                    if (caller == null || requestCode < 0) return;
                    caller.Pause();
                    caller.Result(requestCode, Bluetooth == BluetoothMode.On ? Result.Ok : Result.Canceled, null);
                    caller.Resume();
                });
            }
            else
            {
                // The intent names no activity class and is not the Bluetooth request, so the stub
                // starts nothing and raises no error. It only adds an "opened:" line to the next
                // dump. Android would start a matching activity or throw
                // ActivityNotFoundException.
                string what = intent.Action == Intent.ActionChooser ? "chooser \"" + intent.Extras?.GetString(Intent.ExtraTitle) + "\"" : intent.Action + (intent.Data != null ? " " + intent.Data : "");
                lock (events) events.Add("opened: " + what);
            }
        }

        internal void Finish(Activity a)
        {
            if (a.Finishing) return;
            a.Finishing = true;
            Post(() =>
            {
                bool top = CurrentActivity == a;
                a.Pause();
                lock (stack) stack.Remove(a);
                foreach (var d in DialogList().Where(d => d.Context == a)) DismissDialog(d);
                if (a.Caller != null && a.RequestCode >= 0 && stack.Contains(a.Caller)) a.Caller.Result(a.RequestCode, a.ResultCode, a.ResultData);
                if (top) CurrentActivity?.Resume();
                a.Destroy();
                Invalidate();
            });
        }

        List<Dialog> DialogList() { lock (dialogs) return dialogs.ToList(); }

        internal void ShowDialog(Dialog d)
        {
            lock (dialogs) if (!dialogs.Contains(d)) dialogs.Add(d);
            Invalidate();
        }

        internal void DismissDialog(Dialog d)
        {
            lock (dialogs) dialogs.Remove(d);
            Invalidate();
        }

        // ---- commands

        string Run(string command)
        {
            if (dirty) LayoutPass();
            var parts = command.Split(new[] { ' ' }, 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "":
                case "screen":
                    return null;
                case "menu":
                    return PickMenu(arg);
                case "tap":
                    return Tap(arg);
                case "type":
                {
                    var a = arg.Split(new[] { ' ' }, 2);
                    if (!(Find(a[0]) is EditText tv)) return "no text field " + a[0];
                    if (tv.InputType == Android.Text.InputTypes.Null) return a[0] + " is not editable";
                    string text = a.Length > 1 ? a[1] : "";
                    tv.Error = null;
                    tv.Text = tv.InputType == Android.Text.InputTypes.ClassNumber ? new string(text.Where(char.IsDigit).ToArray()) : text;
                    return null;
                }
                case "check":
                    if (!(Find(arg) is CompoundButton cb)) return "no check box " + arg;
                    if (!cb.Enabled) return arg + " is disabled";
                    cb.PerformClick();
                    return null;
                case "item":
                    return Item(arg, false);
                case "hold":
                    return Item(arg, true);
                case "dialog":
                {
                    var d = DialogList().LastOrDefault();
                    if (d == null) return "no dialog";
                    var b = Buttons(d).FirstOrDefault(x => x.Text.Trim() == arg);
                    if (b == null) return "no dialog button " + arg;
                    if (!b.Enabled) return "button " + arg + " is disabled";
                    b.PerformClick();
                    return null;
                }
                case "notification":
                    return TapNotification(arg);
                case "page":
                {
                    var pager = Shown(Windows().Select(w => w.Root).FirstOrDefault()).OfType<ViewPager>().FirstOrDefault();
                    if (pager == null || !int.TryParse(arg, out int n) || n < 0 || n >= pager.Adapter.Count) return "no page " + arg;
                    pager.CurrentItem = n;
                    return null;
                }
                case "scroll":
                {
                    var a = arg.Split(' ');
                    if (!(Find(a[0]) is ListView lv)) return "no list " + a[0];
                    lv.First = a.Length > 1 && a[1] == "down" ? int.MaxValue / 2 : 0;
                    lv.Refresh();
                    LayoutPass();
                    lv.OverScroll();
                    return null;
                }
                case "back":
                {
                    var d = DialogList().LastOrDefault();
                    if (contextMenu != null) contextMenu = null;
                    else if (d == null) CurrentActivity?.OnBackPressed();
                    else if (d.Cancelable) d.Cancel();
                    return null;
                }
                case "up":
                    if (!(CurrentActivity is AppCompatActivity ac) || !ac.SupportActionBar.HomeAsUp) return "no up button";
                    ac.OnSupportNavigateUp();
                    return null;
                case "scan":
                    NextScan = arg;
                    return null;
                case "plug":
                    PlugUsbAgain();
                    return null;
                case "unplug":
                    UnplugUsb();
                    return null;
                default:
                    return "unknown command " + parts[0];
            }
        }

        // The views on the screen: visible ones, and of a pager only its current page.
        static IEnumerable<View> Shown(View v)
        {
            if (v == null || v.Visibility != ViewStates.Visible) yield break;
            yield return v;
            var kids = v is ViewPager vp ? new[] { vp.CurrentView } : v is ViewGroup g ? g.Children.ToArray() : new View[0];
            foreach (var c in kids) foreach (var d in Shown(c)) yield return d;
        }

        // A view by its id name; a view without an id (made in code) by its class name.
        IEnumerable<View> Candidates(string id)
        {
            int n = Res.Id(id);
            var d = DialogList().LastOrDefault();
            var roots = d != null ? new[] { d.Decor.Content } : Windows().Select(w => w.Root).Take(1);
            return roots.SelectMany(Shown).Where(v => n != 0 ? v.Id == n : v.Id == -1 && v.GetType().Name == id);
        }

        View Find(string id) => Candidates(id).FirstOrDefault();

        static Button[] Buttons(Dialog d) => (d is AlertDialog ad ? ad.Buttons.Where(b => b != null && b.Visibility == ViewStates.Visible) : new Button[0])
            .Concat(Shown(d.Decor.Content).OfType<Button>()).ToArray();

        // tap ID, or tap ID N: the view with that id in row N of its list.
        string Tap(string arg)
        {
            var a = arg.Split(' ');
            View v = Find(a[0]);
            if (a.Length > 1 && v != null && int.TryParse(a[1], out int row))
            {
                var lv = Ancestors(v).OfType<ListView>().FirstOrDefault();
                int flat = FlatPosition(lv, row, -1);
                if (lv == null || flat < 0) return "no row " + row;
                ScrollTo(lv, flat);
                v = Candidates(a[0]).FirstOrDefault(x => Ancestors(x).Contains(lv) && lv.GetPositionForView(x) == flat);
            }
            if (v == null) return "no view " + arg;
            if (!v.Enabled) return a[0] + " is disabled";
            v.PerformClick();
            return null;
        }

        // Row n of a list; of an expandable list, group n or (m >= 0) its child m.
        static int FlatPosition(ListView lv, int n, int m) => lv is ExpandableListView el
            ? el.GetFlatListPosition(m < 0 ? ExpandableListView.GetPackedPositionForGroup(n) : ExpandableListView.GetPackedPositionForChild(n, m)) : n;

        static IEnumerable<View> Ancestors(View v)
        {
            for (var p = v.Parent as View; p != null; p = p.Parent as View) yield return p;
        }

        void ScrollTo(ListView lv, int flat)
        {
            if (flat >= lv.First && flat <= lv.Last) return;
            lv.First = flat;
            lv.Refresh();
            LayoutPass();
        }

        string Item(string arg, bool hold)
        {
            var a = arg.Split(' ');
            var v = Find(a[0]);
            string pos = a.Length > 1 ? a[1] : "";
            var nums = pos.Split('.').Select(x => int.TryParse(x, out int i) ? i : -1).ToArray();
            int n = nums[0], m = nums.Length > 1 ? nums[1] : -1;
            if (v is Spinner sp && !hold)
            {
                if (n < 0 || n >= sp.Adapter.Count) return "no item " + pos;
                sp.SetSelection(n);
                return null;
            }
            if (!(v is ListView lv)) return "no list " + a[0];
            var el = lv as ExpandableListView;
            int flat = FlatPosition(lv, n, m);
            if (flat < 0 || flat >= lv.Adapter.Count) return "no row " + pos;
            ScrollTo(lv, flat);
            var row = lv.GetChildAt(flat - lv.First);
            long id = lv.Adapter.GetItemId(flat);
            if (hold)
            {
                if (lv.ContextMenuOwner == null) return "no context menu";
                var menu = new Menu { Info = new AdapterView.AdapterContextMenuInfo(flat) };
                lv.ContextMenuOwner.OnCreateContextMenu(menu, lv, menu.Info);
                if (menu.Items.Count > 0)
                {
                    contextMenu = menu;
                    contextOwner = lv.ContextMenuOwner;
                }
                return null;
            }
            if (el == null)
            {
                if (!lv.Adapter.IsEnabled(flat)) return "row " + pos + " is disabled";
                lv.OnItemClick(id);
            }
            else if (m >= 0)
            {
                if (el.ExpandableListAdapter.IsChildSelectable(n, m)) el.ChildListener?.OnChildClick(el, row, n, m, id);
            }
            else if (el.GroupListener?.OnGroupClick(el, row, n, id) != true)
            {
                if (el.IsGroupExpanded(n)) el.CollapseGroup(n);
                else el.ExpandGroup(n);
            }
            return null;
        }

        string PickMenu(string title)
        {
            if (contextMenu != null)
            {
                var ci = contextMenu.Items.FirstOrDefault(i => i.Title == title);
                if (ci == null) return "no context menu item " + title;
                contextMenu = null;
                contextOwner.OnContextItemSelected(ci);
                return null;
            }
            var item = OptionsMenu(CurrentActivity).FirstOrDefault(i => i.Title == title);
            if (item == null) return "no menu item " + title;
            CurrentActivity.OnOptionsItemSelected(item);
            return null;
        }

        static List<MenuItem> OptionsMenu(Activity a)
        {
            var m = new Menu();
            return a != null && a.OnPrepareOptionsMenu(m) ? m.Items : new List<MenuItem>();
        }

        string TapNotification(string title)
        {
            var all = notifications.GetActiveNotifications();
            foreach (var s in all)
            {
                var act = s.Notification.Actions.FirstOrDefault(x => x.Title == title);
                if (act.Intent != null)
                {
                    act.Intent.Send();
                    return null;
                }
            }
            var n = all.FirstOrDefault(x => x.Notification.Title == title);
            if (n == null) return "no notification action " + title;
            n.Notification.ContentIntent?.Send();
            if (n.Notification.AutoCancel) notifications.Cancel(n.Id);
            return null;
        }

        // ---- screen dump

        string BuildDump()
        {
            if (dirty) LayoutPass();
            var sb = new StringBuilder();
            var a = CurrentActivity;
            if (a == null) sb.AppendLine("== (no activity)");
            else
            {
                sb.AppendLine("== " + a.Title + (a is AppCompatActivity ac && ac.SupportActionBar.HomeAsUp ? " [up]" : ""));
                DumpView(sb, a.Decor.Content, "");
                var items = OptionsMenu(a);
                if (items.Count > 0) sb.AppendLine("menu: " + string.Join(" | ", items.Select(i => i.Title)));
            }
            foreach (var d in DialogList())
            {
                var ad = d as AlertDialog;
                sb.AppendLine("-- dialog" + (ad?.TitleText != null ? ": " + ad.TitleText : ""));
                if (ad?.Message != null) sb.AppendLine(Lines("  ", "", ad.Message));
                DumpView(sb, d.Decor.Content, "  ");
                if (ad != null && ad.Buttons.Any(b => b != null)) sb.AppendLine("  buttons: " + string.Join(" ", ad.Buttons.Where(b => b != null).Select(ButtonText)));
            }
            if (contextMenu != null) sb.AppendLine("context menu: " + string.Join(" | ", contextMenu.Items.Select(i => i.Title)));
            foreach (var s in notifications.GetActiveNotifications())
            {
                var n = s.Notification;
                sb.AppendLine("notification: " + n.Title + ": " + n.Text + (n.Actions.Count > 0 ? " {" + string.Join(" | ", n.Actions.Select(x => x.Title)) + "}" : ""));
            }
            lock (toasts)
            {
                foreach (var t in toasts.Skip(shownToasts)) sb.AppendLine("toast: " + t);
                shownToasts = toasts.Count;
            }
            lock (events)
            {
                foreach (var e in events) sb.AppendLine(e);
                events.Clear();
            }
            return sb.ToString();
        }

        static string Lines(string head, string indent, string text) => head + string.Join("\n" + indent + "    ", (text ?? "").Replace("\r", "").TrimEnd('\n').Split('\n'));
        static string ButtonText(Button b) => "[" + b.Text + "]" + (b.Enabled ? "" : " (disabled)");

        void DumpView(StringBuilder sb, View v, string indent)
        {
            if (v == null) return;
            string id = v.Id == -1 ? null : Res.IdName(v.Id);
            if (v is ProgressBar && id != null)
            {
                sb.AppendLine(indent + id + ": " + (v.Visibility == ViewStates.Visible ? "visible" : "hidden"));
                return;
            }
            if (v.Visibility != ViewStates.Visible) return;
            if (v.Fragment != null) sb.AppendLine(indent + "[" + v.Fragment.GetType().Name + "]");
            string head = indent + (id ?? (v is TextView ? "-" : v.GetType().Name)) + (id == null && v is TextView ? " " : ": ");
            switch (v)
            {
                case Spinner sp:
                    var opts = Enumerable.Range(0, sp.Adapter?.Count ?? 0).Select(i => RowText(sp.Adapter.GetView(i, null, sp))).ToList();
                    sb.AppendLine(head + (sp.SelectedItemPosition < opts.Count ? opts[sp.SelectedItemPosition] : "") + " {" + string.Join(" | ", opts) + "}");
                    return;
                case ListView lv:
                    DumpList(sb, lv, head, indent + "  ");
                    return;
                case ViewPager vp:
                    sb.AppendLine(head + "page " + vp.CurrentItem + " of " + (vp.Adapter?.Count ?? 0));
                    DumpView(sb, vp.CurrentView, indent);
                    return;
                case TabLayout tl:
                    var pa = tl.Pager?.Adapter;
                    if (pa != null) sb.AppendLine(head + string.Join(" | ", Enumerable.Range(0, pa.Count).Select(i => i == tl.Pager.CurrentItem ? "[" + pa.GetPageTitleFormatted(i) + "]" : pa.GetPageTitleFormatted(i)?.ToString())));
                    return;
                case CompoundButton cb:
                    sb.AppendLine(head + (cb.Checked ? "[x] " : "[ ] ") + cb.Text + (cb.Enabled ? "" : " (disabled)"));
                    return;
                case Button b:
                    sb.AppendLine(head + ButtonText(b));
                    return;
                case TextView tv:
                    if (id != null || tv.Text.Length > 0) sb.AppendLine(Lines(head, indent, tv.Text) + (tv.Error != null ? " [error: " + tv.Error + "]" : "") + (tv.Background != null ? " {" + tv.Background + "}" : ""));
                    return;
                case ImageView iv:
                    if (id != null) sb.AppendLine(head + (v is FloatingActionButton ? "[button] " : "") + (iv.Drawable?.ToString() ?? "(none)"));
                    return;
                case ViewGroup g:
                    foreach (var c in g.Children) DumpView(sb, c, indent);
                    return;
            }
        }

        void DumpList(StringBuilder sb, ListView lv, string head, string indent)
        {
            int count = lv.Adapter?.Count ?? 0;
            sb.AppendLine(head + (count == 0 ? "empty" : "rows " + lv.First + "-" + lv.Last + " of " + count));
            var el = lv as ExpandableListView;
            for (int i = 0; i < lv.ChildCount; i++)
            {
                int flat = lv.First + i;
                string label = flat.ToString(), mark = "";
                if (el != null)
                {
                    var (g, c) = el.GroupAndChild(flat);
                    label = c < 0 ? g.ToString() : "  " + g + "." + c;
                    if (c < 0 && el.ExpandableListAdapter.GetChildrenCount(g) > 0) mark = el.IsGroupExpanded(g) ? " [-]" : " [+]";
                }
                else if (!lv.Adapter.IsEnabled(flat)) mark = " (disabled)";
                sb.AppendLine(indent + label + mark + ": " + RowText(lv.GetChildAt(i)));
            }
        }

        static string RowText(View row) => string.Join(" | ", Shown(row).OfType<TextView>().Where(t => t.Text.Length > 0)
            .Select(t => t is Button b ? ButtonText(b) : t.Text.Replace("\r", "").Replace("\n", " / ")));

        sealed class UiContext : SynchronizationContext
        {
            readonly Phone phone;
            public UiContext(Phone phone) { this.phone = phone; }
            public override void Post(SendOrPostCallback d, object state) { phone.Post(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state) { phone.Invoke(() => d(state)); }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    // A Java-style stream over a relayed TCP connection, with the bytes available to read.
    sealed class SocketStream : NetworkStream
    {
        public SocketStream(Socket socket) : base(socket, true) { }
        public int Available => Socket.Available;

        // A connection to the relay's TCP port on 127.0.0.1.
        internal static Socket Relay(int port)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect(IPAddress.Loopback, port);
            return s;
        }
    }

    // The app's resources: ids from its Resource class, layouts and values from Resources/ beside its assembly.
    sealed class Res
    {
        readonly Type resource;
        readonly string dir;
        readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();
        readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        readonly Dictionary<string, XElement> layouts = new Dictionary<string, XElement>();
        Dictionary<string, string> strings;
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        internal Res(Assembly app, string ns)
        {
            resource = app.GetType(ns + ".Resource") ?? app.GetTypes().First(t => t.Name == "Resource");
            dir = Path.Combine(Path.GetDirectoryName(app.Location), "Resources");
            foreach (var f in Fields("Id")) ids[f.Name] = (int)f.GetValue(null);
        }

        IEnumerable<FieldInfo> Fields(string kind) => resource.GetNestedType(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static) ?? new FieldInfo[0];

        internal string Name(string kind, int id)
        {
            lock (names)
            {
                if (!names.TryGetValue(kind, out var map)) names[kind] = map = Fields(kind).GroupBy(f => (int)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);
                return map.TryGetValue(id, out var n) ? n : null;
            }
        }

        internal int Id(string name, bool add = false)
        {
            lock (ids)
            {
                // An id name that has no field in Resource.Id gets a new number at run time. For
                // example, with 40 known ids the first new name gets 0x01000028. No Resource.Id
                // field holds that number. Android assigns every @+id at build time, so inflated
                // ids always match R.id.
                if (!ids.TryGetValue(name, out int id) && add) ids[name] = id = 0x01000000 + ids.Count;
                return id;
            }
        }

        internal string IdName(int id) { lock (ids) return ids.FirstOrDefault(x => x.Value == id).Key; }

        internal string File(string folder, int id)
        {
            string name = Known(char.ToUpper(folder[0]) + folder.Substring(1), id);
            return Directory.GetFiles(Path.Combine(dir, folder)).First(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        internal Drawable Drawable(int id) => new Drawable { Name = Known("Drawable", id) };
        /// <summary>
        /// A missing resource throws KeyNotFoundException here with a "Resource ID #0x…" message.
        /// Android throws Resources.NotFoundException for the same case.
        /// </summary>
        string Known(string kind, int id) => Name(kind, id) ?? throw new KeyNotFoundException("Resource ID #0x" + id.ToString("x"));

        internal string String(string name)
        {
            // Only values/strings.xml is read, so locale-qualified folders such as values-de are
            // never consulted. Android picks the strings folder that matches the device
            // configuration.
            lock (layouts) strings ??= XDocument.Load(Path.Combine(dir, "values", "strings.xml")).Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            // An unknown name throws KeyNotFoundException, where Android throws
            // Resources.NotFoundException.
            return strings.TryGetValue(name ?? "", out var s) ? s : throw new KeyNotFoundException("String resource " + name);
        }

        internal View Inflate(Context context, int layout, ViewGroup root, bool attach)
        {
            XElement e;
            lock (layouts)
            {
                string f = File("layout", layout);
                if (!layouts.TryGetValue(f, out e)) layouts[f] = e = XDocument.Load(f).Root;
            }
            var v = Build(context, e);
            // Here root is used only to receive the view when attach is true. Android also uses a
            // non-null root to build the inflated view's layout parameters when attach is false.
            // In this stub those parameters always come from the XML alone.
            if (root != null && attach) root.AddView(v);
            return attach && root != null ? root : v;
        }

        static readonly Dictionary<string, Func<Context, View>> kinds = new Dictionary<string, Func<Context, View>>
        {
            ["LinearLayout"] = c => new LinearLayout(c),
            ["RelativeLayout"] = c => new RelativeLayout(c),
            ["FrameLayout"] = c => new FrameLayout(c),
            ["TextView"] = c => new AppCompatTextView(c),
            ["AppCompatTextView"] = c => new AppCompatTextView(c),
            ["EditText"] = c => new EditText(c),
            ["Button"] = c => new Button(c),
            ["CheckBox"] = c => new CheckBox(c),
            ["ImageView"] = c => new ImageView(c),
            ["ProgressBar"] = c => new ProgressBar(c),
            ["Spinner"] = c => new Spinner(c),
            ["ListView"] = c => new ListView(c),
            ["ExpandableListView"] = c => new ExpandableListView(c),
            ["ViewPager"] = c => new ViewPager(c),
            ["TabLayout"] = c => new TabLayout(c),
            ["FloatingActionButton"] = c => new FloatingActionButton(c),
        };

        View Build(Context c, XElement e)
        {
            string tag = e.Name.LocalName;
            // A tag missing from the kinds table throws KeyNotFoundException, where Android's
            // LayoutInflater throws InflateException. Only the part after the last dot is looked
            // up, so a package-qualified tag maps to the same entry as its short name.
            View v = kinds[tag.Substring(tag.LastIndexOf('.') + 1)](c);
            // Only these attributes are read: id, layout_width, layout_height, layout_weight,
            // text, inputType (and only its "number" value) and orientation. Every other attribute
            // is ignored. Android's inflater applies every attribute the view class supports.
            string At(string n) => (string)e.Attribute(A + n);
            if (At("id") != null) v.Id = Id(IdOf(At("id")), true);
            v.LayoutParameters = new ViewGroup.LayoutParams(Dim(At("layout_width")), Dim(At("layout_height")))
            {
                Weight = float.TryParse(At("layout_weight"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float w) ? w : 0
            };
            if (v is TextView tv)
            {
                // The android:text value is stored exactly as written, so an @string/ reference
                // appears on screen as that literal text. Android's inflater resolves such
                // references to the string resource.
                tv.Text = At("text");
                if (At("inputType") == "number") tv.InputType = Android.Text.InputTypes.ClassNumber;
            }
            if (v is LinearLayout ll) ll.Orientation = At("orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
            if (v is ViewGroup g) foreach (var child in e.Elements()) g.AddView(Build(c, child));
            return v;
        }

        static string IdOf(string v) => v.StartsWith("@android:id/") ? "android:" + v.Substring(12) : v.Substring(v.IndexOf('/') + 1);

        static int Dim(string v)
        {
            if (v == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
            if (v == "match_parent") return ViewGroup.LayoutParams.MatchParent;
            // Every unit is scaled by Density. "16dp", "16sp" and "16px" all give (int)(16 × 3) =
            // 48. Android leaves px unscaled and scales sp by the user's font scale as well.
            string num = new string(v.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
            float f = float.Parse(num, System.Globalization.CultureInfo.InvariantCulture);
            return (int)(f * Phone.Density);
        }
    }
}
