/*
 * Drives the phone host through text commands to check how the app opens meter connections:
 * Bluetooth from a device search or from the saved list, TCP and UDP typed into the editor,
 * editing, renaming and deleting saved entries, and the refusals and error reports. Each test
 * builds its own AppSession with a meter profile and a Bluetooth mode, runs commands, and asserts
 * on the screen dump, the shared InspectorApp.Instance, the phone's toasts and the saved
 * connections file. InspectorApp.Instance is static, so these tests rely on running one at a time,
 * which the assembly attribute in AppSession sets. Connections open in the background, so WaitFor
 * and WaitConnected poll the screen until the expected state shows before anything is asserted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Android.Bluetooth;
using Android.Host;
using Logika.Comms.Connections;
using Xunit;

namespace Inspector.Tests.App
{
    /// <summary>Bluetooth, TCP and UDP connections, saved connections, Bluetooth search and pairing.</summary>
    public class ConnectionTests
    {
        /// <summary>
        /// Address under which the profile's meter appears in the search list and, once saved, in
        /// the connections list; assertions compare screen rows against it.
        /// </summary>
        const string BtAddress = "00:1A:7D:DA:71:13";

        // Polls until the screen shows the text (a background connect); returns the last screen.
        static string WaitFor(AppSession app, string text)
        {
            // Starts from a fresh dump, so a screen that already shows the text returns without
            // any wait.
            string screen = app.Run("screen");
            // At most 40 "wait 200" commands; if the text never shows, the last screen is still
            // returned and the caller's assertion fails on it.
            for (int i = 0; i < 40 && !screen.Contains(text); i++)
            {
                screen = app.Run("wait 200");
            }
            return screen;
        }

        // Polls until a connection other than the one before has its meter's values on the screen.
        static string WaitConnected(AppSession app, Connection before = null)
        {
            string screen = app.Run("screen");
            for (int i = 0; i < 40; i++)
            {
                // Read each round: a new connect replaces this reference, so comparing by
                // reference with the one passed in tells a reconnect to the same device apart from
                // the old connection.
                Connection c = InspectorApp.Instance.connection;
                // A detected meter is required as well before the screen is even inspected.
                if (c != null && c != before && InspectorApp.Instance.Meter != null)
                {
                    screen = app.Run("screen");
                    // The values fragment can already be on screen while values are still being
                    // read, so the waiting text Подождите must also be gone.
                    if (screen.Contains("[ChanneledTagsFragment]") && !screen.Contains("Подождите"))
                    {
                        break;
                    }
                }
                screen = app.Run("wait 200");
            }
            return screen;
        }

        // A TCP connection typed into the editor and saved under the name; the app connects to it.
        static void SaveTcp(AppSession app, string name)
        {
            // The save box is ticked before the name is typed so the entry lands in the saved
            // list; the port is the in-process meter's, so the connection reaches it.
            app.Run("menu Подключиться", "tap buttonCreate", "check CheckBoxSaveNetwork", "type EditTextName " + name,
                "type EditTextIP 127.0.0.1", "type EditTextPort " + app.Meter.Port, "tap Button_ok");
            // With no previous connection passed, WaitConnected accepts any new connection.
            Assert.Contains("[ChanneledTagsFragment]", WaitConnected(app));
        }

        static string SavedJson(AppSession app)
        {
            // The file has an .xml name, but the tests search its text for JSON fragments such as
            // "timeout":"10000" or [].
            return File.ReadAllText(Path.Combine(app.Data, "shared_prefs", "connections.xml"));
        }

        [Fact]
        public void BluetoothMeterConnectsFromSearchAndFromTheSavedList()
        {
            using (var app = new AppSession("spt941"))
            {
                // The search lists the profile's meter at row 0 under its Bluetooth name and
                // address.
                string screen = app.Run("menu Подключиться", "tap buttonFind");
                Assert.Contains("0: LOGIKA SPT941 | " + BtAddress, screen);
                // Picking a device not yet saved asks whether to save it, offering its Bluetooth
                // name.
                screen = app.Run("item listOfBluetooth 0");
                Assert.Contains("-- dialog: Сохранить выбранное подключение?", screen);
                Assert.Contains("- LOGIKA SPT941", screen);
                // Naming it Счётчик and answering Да both saves it and connects.
                app.Run("type EditText Счётчик", "dialog Да");
                Assert.Contains("== СПТ941", WaitConnected(app));
                Assert.Equal("BtConnection", InspectorApp.Instance.connection.GetType().Name);

                // the saved device from the list
                Connection first = InspectorApp.Instance.connection;
                screen = app.Run("menu Подключиться");
                Assert.Contains("0: Счётчик | Bluetooth: " + BtAddress, screen);
                app.Run("item listConnections 0");
                Assert.Contains("[ChanneledTagsFragment]", WaitConnected(app, first));

                // a found device that is already saved connects without asking
                Connection second = InspectorApp.Instance.connection;
                // Choosing the already saved device from the search again shows no save dialog.
                screen = app.Run("menu Подключиться", "tap buttonFind", "item listOfBluetooth 0");
                Assert.DoesNotContain("-- dialog", screen);
                Assert.Contains("[ChanneledTagsFragment]", WaitConnected(app, second));
                Assert.Equal("BtConnection", InspectorApp.Instance.connection.GetType().Name);
                // Still one saved row, so the repeat pick created no duplicate.
                Assert.Contains("rows 0-0 of 1", app.Run("menu Подключиться"));
            }
        }

        /// <summary>
        /// Spinner item 0 gives TCP with the 3000 read timeout; item 1 with the slow-channel box
        /// ticked gives UDP with 10000.
        /// </summary>
        [Theory]
        [InlineData(0, false, "TcpConnection", 3000)]
        [InlineData(1, true, "UdpConnection", 10000)]
        public void NewNetworkConnectionConnectsWithTheChosenTimeout(int type, bool slow, string connection, int timeout)
        {
            // No Bluetooth adapter here, so only the network path takes part.
            using (var app = new AppSession("spt943rev3", bt: BluetoothMode.None))
            {
                // The save box stays unticked, so the connection is used but not stored.
                app.Run("menu Подключиться", "tap buttonCreate", "item SpinnerType " + type,
                    "type EditTextIP 127.0.0.1", "type EditTextPort " + app.Meter.Port);
                if (slow)
                {
                    app.Run("check CheckBoxTimeOut");
                }
                app.Run("tap Button_ok");
                Assert.Contains("== СПТ943", WaitConnected(app));
                Assert.Equal(connection, InspectorApp.Instance.connection.GetType().Name);
                Assert.Equal(timeout, InspectorApp.Instance.connection.ReadTimeout);
                // not saved
                Assert.Contains("listConnections: empty", app.Run("menu Подключиться"));
            }
        }

        [Fact]
        public void SavedNetworkConnectionIsEditedUsedAndDeleted()
        {
            using (var app = new AppSession("spt941", bt: BluetoothMode.None))
            {
                // SaveTcp leaves the slow-channel box unticked, hence the 3000 timeout.
                SaveTcp(app, "Котельная");
                Assert.Equal(3000, InspectorApp.Instance.connection.ReadTimeout);
                string screen = app.Run("menu Подключиться");
                Assert.Contains("0: Котельная | TCP: 127.0.0.1:" + app.Meter.Port, screen);

                // the editor shows the saved values; the own name stays allowed
                screen = app.Run("hold listConnections 0", "menu Редактировать");
                Assert.Contains("EditTextName: Котельная", screen);
                Assert.Contains("EditTextPort: " + app.Meter.Port, screen);
                Assert.Contains("CheckBoxTimeOut: [ ] Медленный канал связи", screen);
                Assert.DoesNotContain("CheckBoxSaveNetwork", screen);
                // Keeping the name Котельная must not trip the taken-name check, since the name
                // belongs to the entry being edited; only the host and the slow box change.
                screen = app.Run("type EditTextIP localhost", "check CheckBoxTimeOut", "tap Button_ok");
                Assert.Contains("0: Котельная | TCP: localhost:" + app.Meter.Port, screen);
                // The slow box is stored as the string "10000" in the saved JSON.
                Assert.Contains("\"timeout\":\"10000\"", SavedJson(app));
                Assert.Contains("CheckBoxTimeOut: [x]", app.Run("hold listConnections 0", "menu Редактировать"));

                // the saved one connects with the slow channel's timeout
                Connection first = InspectorApp.Instance.connection;
                // Back leaves the list's editor; selecting the row reconnects using the stored
                // entry.
                app.Run("back", "item listConnections 0");
                Assert.Contains("[ChanneledTagsFragment]", WaitConnected(app, first));
                Assert.Equal("TcpConnection", InspectorApp.Instance.connection.GetType().Name);
                Assert.Equal(10000, InspectorApp.Instance.connection.ReadTimeout);

                // Deleting the only entry empties both the list and the saved array.
                screen = app.Run("menu Подключиться", "hold listConnections 0", "menu Удалить");
                Assert.Contains("listConnections: empty", screen);
                Assert.Contains("[]", SavedJson(app));
            }
        }

        [Fact]
        public void BluetoothConnectionIsRenamedOnlyToAFreeName()
        {
            using (var app = new AppSession("spt941"))
            {
                // A TCP entry named Котельная takes that name first, so the rename below can
                // collide with it.
                SaveTcp(app, "Котельная");
                Connection first = InspectorApp.Instance.connection;
                // The Bluetooth device is saved under its default name and sits at row 1 after the
                // TCP entry.
                app.Run("menu Подключиться", "tap buttonFind", "item listOfBluetooth 0", "dialog Да");
                WaitConnected(app, first);
                string screen = app.Run("menu Подключиться");
                Assert.Contains("1: LOGIKA SPT941 | Bluetooth: " + BtAddress, screen);

                // Bluetooth entries are renamed in a one-field name dialog, not in the network
                // editor.
                screen = app.Run("hold listConnections 1", "menu Редактировать");
                Assert.Contains("-- dialog: Введите название подключения", screen);
                Assert.Contains("buttons: [Ок] [Отмена]", screen);
                // Ок stays disabled for a name held by another entry and for an empty one.
                Assert.Contains("[Ок] (disabled)", app.Run("type EditText Котельная"));
                Assert.Contains("[Ок] (disabled)", app.Run("type EditText"));
                // A name with quotes is accepted; the quotes survive into the list and are escaped
                // as \" in the saved JSON.
                Assert.Contains("1: Узел \"Юг\" | Bluetooth: " + BtAddress, app.Run("type EditText Узел \"Юг\"", "dialog Ок"));
                app.Run("back");
                // Reopening the list shows the new name was kept.
                Assert.Contains("1: Узел \"Юг\" | Bluetooth: " + BtAddress, app.Run("menu Подключиться"));
                Assert.Contains("\"name\":\"Узел \\\"Юг\\\"\"", SavedJson(app));
            }
        }

        [Fact]
        public void NewDeviceIsPairedAndConnectedWithoutSaving()
        {
            using (var app = new AppSession("spt941"))
            {
                const string address = "00:1A:7D:DA:71:99";
                // Adds a second device, passing the meter's port; the assertion below shows it is
                // not among the adapter's bonded devices yet.
                app.Phone.AddBluetoothDevice("LOGIKA NEW", address, false, app.Meter.Port);
                string screen = app.Run("menu Подключиться", "tap buttonFind");
                Assert.Contains("1: LOGIKA NEW | " + address, screen);
                Assert.DoesNotContain(BluetoothAdapter.DefaultAdapter.BondedDevices, d => d.Address == address);

                // Selecting it bonds it with the adapter before the save dialog appears.
                screen = app.Run("item listOfBluetooth 1");
                Assert.Contains(BluetoothAdapter.DefaultAdapter.BondedDevices, d => d.Address == address);
                Assert.Contains("- LOGIKA NEW", screen);
                // With an empty name the dialog's Да is disabled.
                Assert.Contains("[Да] (disabled)", app.Run("type EditText"));
                // Answering Нет still connects but stores nothing.
                app.Run("dialog Нет");
                Assert.Contains("[ChanneledTagsFragment]", WaitConnected(app));
                Assert.Equal("BtConnection", InspectorApp.Instance.connection.GetType().Name);
                Assert.Contains("listConnections: empty", app.Run("menu Подключиться"));
            }
        }

        [Fact]
        public void BluetoothOffIsTurnedOnForSearchAndForASavedDevice()
        {
            // Bluetooth starts off; the search must turn it on, and the list fills in the
            // background, hence WaitFor.
            using (var app = new AppSession("spt941", bt: BluetoothMode.Off))
            {
                app.Run("menu Подключиться", "tap buttonFind");
                string screen = WaitFor(app, "listOfBluetooth: rows");
                Assert.Equal(BluetoothMode.On, app.Phone.Bluetooth);
                Assert.Contains("0: LOGIKA SPT941 | " + BtAddress, screen);
                app.Run("item listOfBluetooth 0", "dialog Да");
                WaitConnected(app);

                Connection first = InspectorApp.Instance.connection;
                // Switched off again to check that connecting from the saved list also turns
                // Bluetooth on.
                app.Phone.Bluetooth = BluetoothMode.Off;
                app.Run("menu Подключиться", "item listConnections 0");
                Assert.Contains("[ChanneledTagsFragment]", WaitConnected(app, first));
                Assert.Equal(BluetoothMode.On, app.Phone.Bluetooth);
                Assert.Equal("BtConnection", InspectorApp.Instance.connection.GetType().Name);
            }
        }

        [Fact]
        public void SavedDeviceNoLongerPairedOffersTheSearch()
        {
            using (var app = new AppSession("spt941"))
            {
                // A saved Bluetooth entry with an address other than the meter's.
                var saved = new NamedConnection { name = "Старый", adr = "00:11:22:33:44:55", port = 0, type = "Bluetooth", timeout = 500 };
                // Writes the saved list directly through MainActivity, bypassing the editor.
                MainActivity.SetAllConnections(app.Phone.CurrentActivity, new List<NamedConnection> { saved });
                // Choosing the entry shows a warning instead of connecting.
                string screen = app.Run("menu Подключиться", "item listConnections 0");
                Assert.Contains("-- dialog: Внимание!", screen);
                Assert.Contains("Нарушены настройки соединения с устройством. Выполнить поиск прибора?", screen);
                Assert.Null(InspectorApp.Instance.connection);
                // Ок leads to the Bluetooth device search, which lists the meter.
                screen = app.Run("dialog Ок");
                Assert.Contains("== Выбор Bluetooth-устройства", screen);
                Assert.Contains("0: LOGIKA SPT941 | " + BtAddress, screen);

                // Bluetooth turned on for it: the same is told
                app.Phone.Bluetooth = BluetoothMode.Off;
                app.Run("back", "item listConnections 0");
                Assert.Contains("Нарушены настройки соединения с устройством. Выполните поиск прибора.", app.Phone.Toasts);
                Assert.Null(InspectorApp.Instance.connection);
            }
        }

        [Fact]
        public void NoBluetoothAdapterDisablesTheSearch()
        {
            using (var app = new AppSession("spt941", bt: BluetoothMode.None))
            {
                // With no adapter the search button is shown disabled, and the host refuses a tap
                // on it with a line starting "! buttonFind is disabled".
                string screen = app.Run("menu Подключиться");
                Assert.Contains("buttonFind: [Поиск Bluetooth-устройств] (disabled)", screen);
                Assert.StartsWith("! buttonFind is disabled", app.Run("tap buttonFind"));
            }
        }

        /// <summary>
        /// Each case leaves one field wrong: an empty name, the name SaveTcp already used, an IP
        /// with a port appended, or an empty port; the error must appear on that field's row only.
        /// </summary>
        [Theory]
        [InlineData("", "127.0.0.1", true, "EditTextName", "Поле не может быть пустым!")]
        [InlineData("Котельная", "127.0.0.1", true, "EditTextName", "Введённое название подключения занято!")]
        [InlineData("Узел", "127.0.0.1:4001", true, "EditTextIP", "Проверьте введённый IP адрес")]
        [InlineData("Узел", "127.0.0.1", false, "EditTextPort", "Поле не может быть пустым!")]
        public void EditorRefusesWithTheFieldsError(string name, string ip, bool port, string field, string error)
        {
            using (var app = new AppSession("spt941", bt: BluetoothMode.None))
            {
                SaveTcp(app, "Котельная");
                // The port field gets an empty string when port is false.
                app.Run("menu Подключиться", "tap buttonCreate", "check CheckBoxSaveNetwork", "type EditTextName " + name,
                    "type EditTextIP " + ip, "type EditTextPort " + (port ? app.Meter.Port.ToString() : ""));
                // A refused form stays on the editor.
                string screen = app.Run("tap Button_ok");
                Assert.Contains("== Настройка подключения", screen);
                // Single throws if the field's row is missing or appears twice, so the row layout
                // is pinned as well.
                Assert.Contains("[error: " + error + "]", screen.Split('\n').Single(l => l.StartsWith(field + ":")));
                // Splitting on "[error:" gives one more piece than markers, so this demands
                // exactly one error on the screen.
                Assert.Equal(1, screen.Split("[error:").Length - 1);
                // Back returns to the list, which still holds only the entry SaveTcp saved.
                Assert.Contains("rows 0-0 of 1", app.Run("back"));
            }
        }

        [Fact]
        public void UnreachableAddressIsReported()
        {
            // Port 0 lets the system choose a free port; stopping the listener leaves that port
            // closed, so connecting to it fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var app = new AppSession("spt941", bt: BluetoothMode.None))
            {
                app.Run("menu Подключиться", "tap buttonCreate", "type EditTextIP 127.0.0.1", "type EditTextPort " + closed, "tap Button_ok");
                // The failure is reported asynchronously, so this waits up to 25 rounds for any
                // toast.
                for (int i = 0; i < 25 && !app.Phone.Toasts.Any(); i++)
                {
                    app.Run("wait 200");
                }
                // The toast names the host and port that could not be reached.
                Assert.Contains(app.Phone.Toasts, t => t.Contains("127.0.0.1:" + closed));
                string screen = app.Run("screen");
                Assert.DoesNotContain("[ChanneledTagsFragment]", screen);
                // Neither the values screen nor a disconnect item appears, and the app reports no
                // connection.
                Assert.DoesNotContain("Отключиться", screen);
                Assert.False(InspectorApp.Instance.IsConnected);
            }
        }
    }
}
