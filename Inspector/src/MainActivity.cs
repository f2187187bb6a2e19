/*
 * Runs the main screen: an options menu built from the current connection state, a frame showing
 * one meter fragment at a time, transmit and receive lights, and a counted wait dialog. Choosing
 * Connect opens ConnectionSelectorActivity. Its JSON result becomes a connection that is handed to
 * InspectorApp, which answers through the three callbacks registered in OnCreate. Work from
 * background threads reaches the views only through RunOnUiThread. Saved connections are stored as
 * one JSON array string in private SharedPreferences.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Inspector.Comms;
using Logika.Comms.Connections;
using Logika.Meters;
using Fragment = Android.Support.V4.App.Fragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace Inspector
{
    [Activity(Name = "inspector.MainActivity", Label = "Инспектор", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// OnActivityResult compares the received type string with these values. A type that
        /// matches none of the first three is treated as UDP.
        /// </summary>
        public static readonly Dictionary<ConnectionType, string> ConnectionNames = new Dictionary<ConnectionType, string>
        {
            { ConnectionType.OpticalPortConnection, "USB" },
            { ConnectionType.BtConnection, "Bluetooth" },
            { ConnectionType.TcpConnection, "TCP" },
            { ConnectionType.UdpConnection, "UDP" }
        };

        const string PREFS_NAME = "connections";
        /// <summary>
        /// Request code that links the selector's result back to OnActivityResult.
        /// </summary>
        const int CONNECT_CODE = 1;

        // пункты меню; пункты архивов - ITEM_ARCHIVE + номер архива
        const int ITEM_CONNECT = 1, ITEM_DISCONNECT = 2, ITEM_VALUES = 3, ITEM_SETTINGS = 4, ITEM_INFO = 5, ITEM_VERIFY = 6, ITEM_ARCHIVE = 100;

        TextView txLight, rxLight;
        Android.App.AlertDialog waitDialog;
        /// <summary>
        /// Number of ShowWaitDialog calls not yet matched by HideWaitDialog, changed only through
        /// Interlocked. The dialog stays up while it is above zero.
        /// </summary>
        int waitCount;
        /// <summary>
        /// Rebuilt every time the menu is prepared. Its indexes match the archive menu IDs,
        /// ITEM_ARCHIVE + index.
        /// </summary>
        List<ArchiveDef> archives = new List<ArchiveDef>();

        /// <summary>
        /// активность на экране (между OnResume и OnPause)
        /// </summary>
        public bool IsVisible { get; private set; }

        /// <summary>
        /// идет подключение или чтение архива - фрагменты не опрашивают прибор
        /// </summary>
        public bool blockFragmentsFlag;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_main);
            txLight = FindViewById<TextView>(Resource.Id.txLight);
            rxLight = FindViewById<TextView>(Resource.Id.rxLight);
            // The dialog cannot be cancelled, so the user cannot dismiss it while work is running.
            waitDialog = new Android.App.AlertDialog.Builder(this).SetMessage("Подождите...").SetCancelable(false).Create();
            SetIOLights(false, false);

            // Stores this activity on the app singleton and passes it the wait, after-connect and
            // disconnect callbacks.
            InspectorApp.Instance.mainActivity = this;
            InspectorApp.Instance.AttachEvents(ShowWaitDialog, onAfterConnect, onDisconnect);
        }

        protected override void OnResume()
        {
            base.OnResume();
            IsVisible = true;
        }

        protected override void OnPause()
        {
            IsVisible = false;
            base.OnPause();
        }

        void onAfterConnect(string error)
        {
            HideWaitDialog();
            RunOnUiThread(() =>
            {
                // With no error and a meter present, current values are shown. Otherwise a toast
                // shows the error, or a generic message when there is no error text but also no
                // meter.
                if (error == null && InspectorApp.Instance.Meter != null)
                {
                    showTags(false);
                }
                else
                {
                    ShowToast(error ?? "Подключение не выполнено", GravityFlags.Center, 0);
                }
            });
        }

        void onDisconnect(string reason)
        {
            RunOnUiThread(() =>
            {
                // Passing null clears the frame and the back stack. A toast appears only when a
                // reason is given.
                showFragment(null);
                SetTitle("Инспектор");
                if (reason != null)
                {
                    ShowToast("Отключено: " + reason, GravityFlags.Center, 0);
                }
            });
        }

        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            // The menu is rebuilt from scratch each time, so its items follow the current
            // connection state. Connect and the verification item are always present.
            menu.Clear();
            menu.Add(0, ITEM_CONNECT, 0, "Подключиться");
            Meter meter = InspectorApp.Instance.Meter;
            if (InspectorApp.Instance.IsConnected && meter != null)
            {
                menu.Add(0, ITEM_DISCONNECT, 0, "Отключиться");
                menu.Add(0, ITEM_VALUES, 0, "Текущие значения");
                menu.Add(0, ITEM_SETTINGS, 0, "Настройки");
                // по одному пункту на каждый тип архива прибора
                archives = meter.Archives.GroupBy(x => x.ArchiveType).Select(g => g.First()).ToList();
                for (int i = 0; i < archives.Count; i++)
                {
                    menu.Add(0, ITEM_ARCHIVE + i, 0, "Архив: " + archives[i].Name);
                }
                menu.Add(0, ITEM_INFO, 0, "Информация о приборе");
            }
            menu.Add(0, ITEM_VERIFY, 0, "Проверка ЛГК410");
            return base.OnPrepareOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case ITEM_CONNECT:
                    StartActivityForResult(new Intent(this, typeof(ConnectionSelectorActivity)), CONNECT_CODE);
                    break;
                case ITEM_DISCONNECT:
                    // Disconnect runs on a thread-pool thread while holding a lock on the app
                    // instance. This keeps it off the UI thread and serialises it with any code
                    // locking the same object.
                    Task.Run(() =>
                    {
                        lock (InspectorApp.Instance)
                        {
                            InspectorApp.Instance.Disconnect("по команде пользователя");
                        }
                    });
                    break;
                case ITEM_VALUES:
                    showTags(false);
                    break;
                case ITEM_SETTINGS:
                    showTags(true);
                    break;
                case ITEM_INFO:
                    ShowWaitDialog();
                    // The device info is fetched off the UI thread. The result dialog is then
                    // built and shown through RunOnUiThread.
                    Task.Run(() =>
                    {
                        string info = InspectorApp.Instance.GetCurrentDeviceInfo();
                        HideWaitDialog();
                        RunOnUiThread(() => new Android.App.AlertDialog.Builder(this).SetTitle("Информация о приборе").SetMessage(info)
                            .SetPositiveButton("Ок", (s, e) => { }).Create().Show());
                    });
                    break;
                case ITEM_VERIFY:
                    StartActivity(new Intent(this, typeof(Verify410Activity)));
                    break;
                default:
                    // Example: ID 101 gives n = 1 and opens archives[1]. IDs outside the list go
                    // to the base handler. DateTime.MinValue is passed for both interval bounds.
                    int n = item.ItemId - ITEM_ARCHIVE;
                    if (n < 0 || n >= archives.Count)
                    {
                        return base.OnOptionsItemSelected(item);
                    }
                    showFragment(new ChanneledArchivesFragment(this, archives[n], DateTime.MinValue, DateTime.MinValue));
                    break;
            }
            return true;
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Ignores other request codes, cancelled selections and results without data.
            if (requestCode != CONNECT_CODE || resultCode != Result.Ok || data == null)
            {
                return;
            }

            // выбранное подключение (NamedConnection в JSON)
            JsonValue nc = JsonValue.Parse(data.GetStringExtra("data_connection"));
            string type = nc["type"];
            string adr = nc["adr"];
            int port = nc["port"];
            int timeout = nc["timeout"];

            Connection connection;
            if (type == ConnectionNames[ConnectionType.OpticalPortConnection])
            {
                // For USB, the address, port and timeout that were read are not used;
                // ConnectAsync(true) is called without a connection object.
                InspectorApp.Instance.ConnectAsync(true);
                return;
            }
            else if (type == ConnectionNames[ConnectionType.BtConnection])
            {
                connection = new BtConnection(adr);
            }
            else if (type == ConnectionNames[ConnectionType.TcpConnection])
            {
                connection = new TcpConnection(adr, port, timeout);
            }
            else
            {
                connection = new UdpConnection(adr, port, timeout);
            }
            // The timeout given to the TCP and UDP constructors is also passed here; for Bluetooth
            // it is used only here.
            InspectorApp.Instance.ConnectAsync(connection, false, timeout);
        }

        /// <summary>
        /// текущие значения (settings = false) или настроечные параметры (settings = true) подключенного прибора
        /// </summary>
        void showTags(bool settings)
        {
            Meter meter = InspectorApp.Instance.Meter;
            if (meter == null)
            {
                return;
            }
            // Settings show writable tags; current values show Info and Realtime tags.
            TagKind[] kinds = settings ? new[] { TagKind.Write } : new[] { TagKind.Info, TagKind.Realtime };
            showFragment(new ChanneledTagsFragment(this, meter, kinds));
            SetTitle(meter.Caption);
        }

        /// <summary>
        /// убирает фрагменты прибора (вместе с вложенными архивами) и показывает новый фрагмент
        /// </summary>
        void showFragment(Fragment f)
        {
            FragmentManager fm = SupportFragmentManager;
            // Popping the whole back stack first removes archive fragments pushed by
            // GotoSubArchive, leaving only the fragment in the frame to remove. A null f leaves
            // the frame empty.
            fm.PopBackStackImmediate(null, FragmentManager.PopBackStackInclusive);
            var tr = fm.BeginTransaction();
            Fragment old = fm.FindFragmentById(Resource.Id.fragmentFrame);
            if (old != null)
            {
                tr.Remove(old);
            }
            if (f != null)
            {
                tr.Add(Resource.Id.fragmentFrame, f);
            }
            tr.Commit();
        }

        /// <summary>
        /// переход от записи архива к архиву меньшего интервала; кнопка "назад" возвращает к исходному архиву
        /// </summary>
        public void GotoSubArchive(ArchiveDef ad, DateTime from, DateTime till)
        {
            FragmentManager fm = SupportFragmentManager;
            var tr = fm.BeginTransaction();
            Fragment cur = fm.FindFragmentById(Resource.Id.fragmentFrame);
            if (cur != null)
            {
                // The current fragment is hidden rather than removed, so it stays alive and Back
                // shows it again when this transaction is popped.
                tr.Hide(cur);
            }
            tr.Add(Resource.Id.fragmentFrame, new ChanneledArchivesFragment(this, ad, from, till)).AddToBackStack(null).Commit();
        }

        public void SetIOLights(bool tx, bool rx)
        {
            // Can be called from any thread; the colour change is posted to the UI thread.
            RunOnUiThread(() =>
            {
                txLight.SetBackgroundColor(tx ? Color.Green : Color.Gray);
                rxLight.SetBackgroundColor(rx ? Color.Green : Color.Gray);
            });
        }

        public void ShowToast(string msg, GravityFlags gravity, int yOffset)
        {
            RunOnUiThread(() =>
            {
                var t = Toast.MakeText(this, msg, ToastLength.Short);
                t.SetGravity(gravity, 0, yOffset);
                t.Show();
            });
        }

        public void ShowWaitDialog()
        {
            // The counter changes at once, but the posted action checks it only when it runs, so a
            // Hide that arrives first stops the dialog from appearing. Example: Show, Show, Hide
            // leaves a count of 1 with the dialog up; a second Hide reaches 0 and dismisses it.
            blockFragmentsFlag = Interlocked.Increment(ref waitCount) > 0;
            RunOnUiThread(() =>
            {
                if (waitCount > 0)
                {
                    waitDialog.Show();
                }
            });
        }

        public void HideWaitDialog()
        {
            blockFragmentsFlag = Interlocked.Decrement(ref waitCount) > 0;
            RunOnUiThread(() =>
            {
                if (waitCount <= 0)
                {
                    waitDialog.Dismiss();
                }
            });
        }

        // сохраненные подключения: JSON-массив NamedConnection в SharedPreferences

        public static List<NamedConnection> GetAllConnections(Context ctx)
        {
            var list = new List<NamedConnection>();
            // When nothing has been saved, the default "[]" gives an empty list.
            JsonValue all = JsonValue.Parse(ctx.GetSharedPreferences(PREFS_NAME, FileCreationMode.Private).GetString(PREFS_NAME, "[]"));
            for (int i = 0; i < all.Count; i++)
            {
                JsonValue v = all[i];
                list.Add(new NamedConnection { name = v["name"], adr = v["adr"], port = v["port"], type = v["type"], timeout = v["timeout"] });
            }
            return list;
        }

        public static void SetAllConnections(Context ctx, List<NamedConnection> list)
        {
            var editor = ctx.GetSharedPreferences(PREFS_NAME, FileCreationMode.Private).Edit();
            // Replaces the whole saved array with the given list, built from each entry's
            // SerializeJson. Apply updates the preferences in memory at once and writes to disk in
            // the background.
            editor.PutString(PREFS_NAME, "[" + string.Join(",", list.Select(x => x.SerializeJson())) + "]");
            editor.Apply();
        }

        public static List<string> GetAllConnectionNames(Context ctx)
        {
            return GetAllConnections(ctx).Select(x => x.name).ToList();
        }

        public static List<string> GetAllConnectionAddresses(Context ctx)
        {
            return GetAllConnections(ctx).Select(x => x.adr).ToList();
        }

        public static List<string> GetFilteredConnectionNames(Context ctx, string name)
        {
            // Drops every entry equal to name, including duplicates.
            return GetAllConnectionNames(ctx).Where(x => x != name).ToList();
        }
    }
}
