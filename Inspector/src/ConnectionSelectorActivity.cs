/*
 * Lets the user choose how to reach the device: the USB optical port, a saved connection, a
 * Bluetooth search or a newly created connection. The choice goes back to the calling activity as
 * JSON in the "data_connection" extra. OnCreate loads the saved list from
 * MainActivity.GetAllConnections into namedConnections and binds it to a ConnectionAdapter, and
 * the context menu edits or deletes its entries. The connection editor, the Bluetooth selector and
 * the system prompt to enable Bluetooth are started with request codes, and OnActivityResult
 * routes their replies. A Bluetooth choice is returned only once
 * InspectorApp.selectedBluetoothDevice holds the paired device.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace Inspector
{
    /// <summary>
    /// Up navigation returns to MainActivity, and SingleTop reuses an instance already on top of
    /// the stack instead of stacking a new one.
    /// </summary>
    [Activity(Label = "Выбор подключения", ParentActivity = typeof(MainActivity), ScreenOrientation = ScreenOrientation.Locked, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class ConnectionSelectorActivity : AppCompatActivity
    {
        private ListView connectionsListView;
        /// <summary>
        /// The same list object is handed to the adapter and later to
        /// MainActivity.SetAllConnections, so adding to or removing from it changes both the
        /// display and what gets saved.
        /// </summary>
        private List<NamedConnection> namedConnections;
        private ConnectionAdapter connectionAdapter;
        /// <summary>
        /// The plain and disabled icon pairs let the USB and Bluetooth buttons show whether that
        /// transport is available on this device.
        /// </summary>
        private Android.Graphics.Drawables.Drawable drwUSB, drwUSBdis, drwLAN, drwBT, drwBTdis;
        /// <summary>
        /// These hold a saved Bluetooth choice while the system asks the user to enable Bluetooth,
        /// so OnActivityResult can finish the selection under CONNECTOR_CODE.
        /// </summary>
        private String pendingAddress, pendingConnection;

        /// <summary>
        /// These request codes mark replies tied to the Bluetooth enable prompt.
        /// </summary>
        const int SELECTOR_CODE = 1000;
        const int CONNECTOR_CODE = 1001;
        const int LOCATION_CODE = 1002;

        /// <summary>
        /// EDIT_CODE and DELETE_CODE serve both as context menu item ids and as request codes.
        /// ADD_CODE, EDIT_CODE and BLUETOOTH_CODE are told apart in OnActivityResult.
        /// </summary>
        const int ADD_CODE = 0;
        const int EDIT_CODE = 1;
        const int DELETE_CODE = 2;
        const int BLUETOOTH_CODE = 3;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.connectionSelector);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            connectionsListView = FindViewById<ListView>(Resource.Id.listConnections);

            // namedConnections must be loaded before the adapter is built, since the adapter is
            // given this list.
            namedConnections = MainActivity.GetAllConnections(this);
            connectionAdapter = new ConnectionAdapter(this, namedConnections);

            drwUSB = ContextCompat.GetDrawable(this, Resource.Drawable.ic_usb);
            drwUSBdis = ContextCompat.GetDrawable(this, Resource.Drawable.ic_usb_disabled);
            drwLAN = ContextCompat.GetDrawable(this, Resource.Drawable.ic_lan);
            drwBT = ContextCompat.GetDrawable(this, Resource.Drawable.ic_bt);
            drwBTdis = ContextCompat.GetDrawable(this, Resource.Drawable.ic_bt_disabled);

            var buttonFast = FindViewById<Button>(Resource.Id.buttonFast);
            var buttonFind = FindViewById<Button>(Resource.Id.buttonFind);
            var buttonCreate = FindViewById<Button>(Resource.Id.buttonCreate);

            buttonCreate.SetCompoundDrawablesRelativeWithIntrinsicBounds(start: null, top: null, end: drwLAN, bottom: null);

            // Определяем возможность подключения по USB
            if (InspectorApp.Instance.GetSupportedUSBDevice() == null)
            {
                buttonFast.Enabled = false;
                buttonFast.SetCompoundDrawablesRelativeWithIntrinsicBounds(start: null, top: null, end: drwUSBdis, bottom: null);
            }
            else
            {
                buttonFast.Enabled = true;
                buttonFast.SetCompoundDrawablesRelativeWithIntrinsicBounds(start: null, top: null, end: drwUSB, bottom: null);
            }

            // Returns a fixed, unsaved optical-port connection named and addressed "USB" with port
            // 0. Its timeout is never set.
            buttonFast.Click += delegate
            {
                var fastConnection = new NamedConnection();
                fastConnection.type = MainActivity.ConnectionNames[ConnectionType.OpticalPortConnection];
                fastConnection.name = "USB";
                fastConnection.adr = "USB";
                fastConnection.port = 0;

                string connection = fastConnection.SerializeJson();
                Intent data = new Intent();
                data.PutExtra("data_connection", connection);
                SetResult(Result.Ok, data);
                Finish();
            };

            // Определяем возможность подключения по Bluethooth
            if (BluetoothAdapter.DefaultAdapter == null)
            {
                buttonFind.Enabled = false;
                buttonFind.SetCompoundDrawablesRelativeWithIntrinsicBounds(start: null, top: null, end: drwBTdis, bottom: null);
            }
            else
            {
                buttonFind.Enabled = true;
                buttonFind.SetCompoundDrawablesRelativeWithIntrinsicBounds(start: null, top: null, end: drwBT, bottom: null);
            }

            buttonFind.Click += delegate
            {
                // When Bluetooth is off, the enable prompt is shown first. Its reply under
                // SELECTOR_CODE then opens the Bluetooth selector from OnActivityResult.
                if (BluetoothAdapter.DefaultAdapter.IsEnabled)
                {
                    var btSelector = new Intent(this, typeof(BluetoothSelectorActivity));
                    StartActivityForResult(btSelector, BLUETOOTH_CODE);
                } else
                {
                    var turnOnBluetooth = new Intent(BluetoothAdapter.ActionRequestEnable);
                    StartActivityForResult(turnOnBluetooth, SELECTOR_CODE);
                }
            };

            // The editor's reply comes back under ADD_CODE and is handled in OnActivityResult.
            buttonCreate.Click += delegate
            {
                Intent connectionEditor = new Intent(this, typeof(ConnectionEditorActivity));
                StartActivityForResult(connectionEditor, ADD_CODE);
            };

            // При выборе сохраненного соединения возвращаем его данные в MainActivity
            connectionsListView.ItemClick += (sender, e) =>
            {
                // The clicked row's id is used as the index into the adapter, so this depends on
                // the adapter's ids matching positions.
                var connectionData = connectionAdapter[(int)e.Id];
                string connection = connectionData.SerializeJson();

                // Connection types are stored as their display strings from
                // MainActivity.ConnectionNames, so the type check is a string comparison.
                if (connectionData.type == MainActivity.ConnectionNames[ConnectionType.BtConnection])
                {
                    if (BluetoothAdapter.DefaultAdapter.IsEnabled)
                    {
                        try
                        {
                            // First throws when no bonded device has the saved address, for
                            // example after the device was unpaired. The catch then offers a new
                            // search and returns without finishing.
                            InspectorApp.selectedBluetoothDevice = BluetoothAdapter.DefaultAdapter.BondedDevices.First(x => x.Address == connectionData.adr);
                        } catch
                        {
                            var btConnectionDialogBuilder = new Android.App.AlertDialog.Builder(this);
                            btConnectionDialogBuilder.SetTitle("Внимание!");
                            btConnectionDialogBuilder.SetMessage("Нарушены настройки соединения с устройством. Выполнить поиск прибора?");
                            btConnectionDialogBuilder.SetCancelable(false);
                            btConnectionDialogBuilder.SetPositiveButton("Ок", (s, ev) => {
                                var btSelector = new Intent(this, typeof(BluetoothSelectorActivity));
                                StartActivityForResult(btSelector, BLUETOOTH_CODE);
                            });
                            // Cancel only closes the dialog, leaving the selector open.
                            btConnectionDialogBuilder.SetNegativeButton("Отмена", (s, ev) => { return; });

                            Android.App.AlertDialog btConnectionDialog = btConnectionDialogBuilder.Create();
                            btConnectionDialog.Show();
                            return;
                        }

                        Intent data = new Intent();
                        data.PutExtra("data_connection", connection);
                        SetResult(Result.Ok, data);
                        Finish();
                    } else
                    {
                        // The selection is kept in the pending fields because the list item is
                        // gone by the time the enable prompt replies.
                        var turnOnBluetooth = new Intent(BluetoothAdapter.ActionRequestEnable);
                        pendingAddress = connectionData.adr;
                        pendingConnection = connection;
                        StartActivityForResult(turnOnBluetooth, CONNECTOR_CODE);
                    }
                }
                else
                {
                    // Connections other than Bluetooth need no device lookup and are returned as
                    // stored.
                    Intent data = new Intent();
                    data.PutExtra("data_connection", connection);
                    SetResult(Result.Ok, data);
                    Finish();
                }
            };

            // Registering the list makes a long press open the Edit and Delete menu built in
            // OnCreateContextMenu.
            RegisterForContextMenu(connectionsListView);
            connectionsListView.Adapter = connectionAdapter;
        }

        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            base.OnCreateContextMenu(menu, v, menuInfo);
            menu.Add(0, EDIT_CODE, 0, "Редактировать");
            menu.Add(0, DELETE_CODE, 0, "Удалить");
        }

        public override bool OnContextItemSelected(IMenuItem item)
        {
            // The menu info's Position gives the long-pressed row, which indexes the adapter.
            var info = (AdapterView.AdapterContextMenuInfo)item.MenuInfo;
            var chosenConnection = connectionAdapter[info.Position];
            if (item.ItemId == EDIT_CODE)
            {
                // Connections other than Bluetooth are edited in ConnectionEditorActivity. The
                // index is sent with them so the editor's reply can say which entry to replace.
                if (chosenConnection.type != MainActivity.ConnectionNames[ConnectionType.BtConnection])
                {
                    Intent connectionEditor = new Intent(this, typeof(ConnectionEditorActivity));
                    connectionEditor.PutExtra("data", chosenConnection.SerializeJson());
                    connectionEditor.PutExtra("index", info.Position);
                    StartActivityForResult(connectionEditor, EDIT_CODE);
                } else
                {
                    // A Bluetooth entry can only be renamed here. Its address is kept, while port
                    // 0 and timeout 500 are set again in place of the old values.
                    var btConnectionDialogBuilder = new Android.App.AlertDialog.Builder(this);
                    btConnectionDialogBuilder.SetTitle("Введите название подключения");
                    btConnectionDialogBuilder.SetCancelable(false);

                    LinearLayout layout = new LinearLayout(this);
                    layout.Orientation = Android.Widget.Orientation.Vertical;

                    var inputName = new EditText(this);
                    inputName.InputType = InputTypes.ClassText;
                    inputName.Text = chosenConnection.name;
                    inputName.Hint = "Введите название для подключения";
                    inputName.Visibility = ViewStates.Visible;

                    layout.AddView(inputName);
                    btConnectionDialogBuilder.SetView(layout);

                    btConnectionDialogBuilder.SetPositiveButton("Ок", (s, e) => {
                        var newConnection = new NamedConnection();
                        newConnection.type = MainActivity.ConnectionNames[ConnectionType.BtConnection];
                        newConnection.adr = chosenConnection.adr;
                        newConnection.port = 0;
                        newConnection.name = inputName.Text;
                        newConnection.timeout = 500;

                        connectionAdapter.EditData(info.Position, newConnection);
                        // The rename is written back only when OK is pressed, because the dialog
                        // does not block this method.
                        MainActivity.SetAllConnections(this, namedConnections);
                    });

                    btConnectionDialogBuilder.SetNegativeButton("Отмена", (s, e) => { return; });

                    Android.App.AlertDialog btConnectionDialog = btConnectionDialogBuilder.Create();
                    btConnectionDialog.Show();

                    // The name list is fetched once with the entry's current name passed in. Each
                    // edit then compares against this snapshot.
                    var allNames = MainActivity.GetFilteredConnectionNames(this, chosenConnection.name);
                    inputName.TextChanged += (s, e) => {
                        // Removing every space rejects blank names. For example, "   " becomes ""
                        // and disables OK, and so does a name already in allNames. The check runs
                        // only when the text changes.
                        var isInputRight = !allNames.Contains(inputName.Text) && !(inputName.Text.Replace(" ", "") == "");
                        btConnectionDialog.GetButton((int)DialogButtonType.Positive).Enabled = isInputRight; 
                    };
                }
            }
            else if (item.ItemId == DELETE_CODE)
            {
                // Removes the entry from the shared list by reference and saves the list at once.
                namedConnections.Remove(chosenConnection);
                MainActivity.SetAllConnections(this, namedConnections);
            }
            // This refresh runs for both menu items. For a Bluetooth rename it runs before the
            // dialog is answered, while EditData handles the later change.
            connectionAdapter.NotifyDataSetChanged();
            return base.OnContextItemSelected(item);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Results other than OK, such as a refused Bluetooth prompt or a cancelled editor,
            // change nothing.
            if (resultCode == Result.Ok)
            {
                // Bluetooth is now on, so the saved device is looked up by pendingAddress. The
                // catch shows a toast and returns early, which also skips the save at the end of
                // the method.
                if (requestCode == CONNECTOR_CODE)
                {
                    try
                    {
                        InspectorApp.selectedBluetoothDevice = BluetoothAdapter.DefaultAdapter.BondedDevices.First(x => x.Address == pendingAddress);
                    }
                    catch
                    {
                        Toast.MakeText(this, "Нарушены настройки соединения с устройством. Выполните поиск прибора.", ToastLength.Short).Show();
                        return;
                    }

                    Intent resultData = new Intent();
                    resultData.PutExtra("data_connection", pendingConnection);
                    SetResult(Result.Ok, resultData);
                    Finish();
                } else if (requestCode == SELECTOR_CODE)
                {
                    var btSelector = new Intent(this, typeof(BluetoothSelectorActivity));
                    // Blocks the calling thread for 500 ms before opening the Bluetooth selector.
                    System.Threading.Thread.Sleep(500);
                    StartActivityForResult(btSelector, BLUETOOTH_CODE);
                } else
                {
                    // Only the connection editor's reply carries "new_settings". Its absence sends
                    // the reply to the BLUETOOTH_CODE branch.
                    string editResult = data.Extras.GetString("new_settings");

                    if (editResult != null)
                    {
                        // The editor's "SaveNetwork" flag decides whether a new connection is kept
                        // in the list or only used this once.
                        bool saveFlag = data.Extras.GetBoolean("SaveNetwork");

                        // Each field is read from the parsed JSON object and converted to the
                        // NamedConnection field's type.
                        var newData = JsonValue.Parse(editResult);
                        var newConnection = new NamedConnection();

                        newConnection.name = newData["name"];
                        newConnection.adr = newData["adr"];
                        newConnection.port = newData["port"];
                        newConnection.type = newData["type"];
                        newConnection.timeout = newData["timeout"];

                        if (requestCode == ADD_CODE)
                        {
                            // The new connection is returned whether or not it is saved. The list
                            // change is written to storage by the SetAllConnections call at the
                            // end of this method.
                            if (saveFlag) namedConnections.Add(newConnection);

                            Intent resultData = new Intent();
                            resultData.PutExtra("data_connection", newConnection.SerializeJson());
                            SetResult(Result.Ok, resultData);
                            Finish();
                        }
                        else if (requestCode == EDIT_CODE)
                        {
                            // The index comes back from the editor as it was passed in, with -1 if
                            // it is absent.
                            int chosenIndex = data.GetIntExtra("index", -1);
                            connectionAdapter.EditData(chosenIndex, newConnection);
                        }
                    } else if (requestCode == BLUETOOTH_CODE)
                    {
                        string connection = data.Extras.GetString("data");

                        // The chosen device is read from InspectorApp.selectedBluetoothDevice, not
                        // from the returned extras.
                        var chosenDevice = InspectorApp.selectedBluetoothDevice;

                        // Запрос сопряжения
                        chosenDevice.CreateBond();

                        // Ждем пока не подключимся
                        while (chosenDevice.BondState != Bond.Bonded)
                        {
                            // Пользователь отменил сопряжение
                            if (chosenDevice.BondState == Bond.None) { return; }
                        }

                        // This dialog is shown only when the device's address is not yet among the
                        // saved connections.
                        var btConnectionDialogBuilder = new Android.App.AlertDialog.Builder(this);
                        btConnectionDialogBuilder.SetTitle("Сохранить выбранное подключение?");
                        btConnectionDialogBuilder.SetCancelable(false);

                        LinearLayout layout = new LinearLayout(this);
                        layout.Orientation = Android.Widget.Orientation.Vertical;

                        var inputName = new EditText(this);
                        inputName.InputType = InputTypes.ClassText;
                        inputName.Text = chosenDevice.Name;
                        inputName.Hint = "Введите название для подключения";
                        inputName.Visibility = ViewStates.Visible;

                        layout.AddView(inputName);
                        btConnectionDialogBuilder.SetView(layout);

                        // Yes saves the device under the typed name and returns it.
                        btConnectionDialogBuilder.SetPositiveButton("Да", (s, e) => {
                            var newConnection = new NamedConnection();
                            newConnection.type = MainActivity.ConnectionNames[ConnectionType.BtConnection];
                            newConnection.adr = chosenDevice.Address;
                            newConnection.port = 0;
                            newConnection.name = inputName.Text;
                            newConnection.timeout = 500;

                            string nConnection = newConnection.SerializeJson();
                            namedConnections.Add(newConnection);
                            MainActivity.SetAllConnections(this, namedConnections);

                            Intent resultData = new Intent();
                            resultData.PutExtra("data_connection", nConnection);
                            SetResult(Result.Ok, resultData);
                            Finish();
                        });

                        btConnectionDialogBuilder.SetNeutralButton("Отмена", (s, e) => { return; });

                        // No returns the device under its own name without saving it.
                        btConnectionDialogBuilder.SetNegativeButton("Нет", (s, e) => {
                            var newConnection = new NamedConnection();
                            newConnection.type = MainActivity.ConnectionNames[ConnectionType.BtConnection];
                            newConnection.adr = chosenDevice.Address;
                            newConnection.port = 0;
                            newConnection.name = chosenDevice.Name;
                            newConnection.timeout = 500;

                            string nConnection = newConnection.SerializeJson();

                            Intent resultData = new Intent();
                            resultData.PutExtra("data_connection", nConnection);
                            SetResult(Result.Ok, resultData);
                            Finish();
                        });

                        Android.App.AlertDialog btConnectionDialog = btConnectionDialogBuilder.Create();

                        // An address that is already saved is returned at once under the device's
                        // name, and the save dialog is not shown.
                        if (MainActivity.GetAllConnectionAddresses(this).Contains(chosenDevice.Address))
                        {
                            var newConnection = new NamedConnection();
                            newConnection.type = MainActivity.ConnectionNames[ConnectionType.BtConnection];
                            newConnection.adr = chosenDevice.Address;
                            newConnection.port = 0;
                            newConnection.name = chosenDevice.Name;
                            newConnection.timeout = 500;

                            string nConnection = newConnection.SerializeJson();

                            Intent resultData = new Intent();
                            resultData.PutExtra("data_connection", nConnection);
                            SetResult(Result.Ok, resultData);
                            Finish();
                        } else
                        {
                            btConnectionDialog.Show();
                        }

                        // As in the rename dialog, OK is enabled only for a non-blank name not
                        // already in use. Here every saved name counts, and the check runs only
                        // after the text changes.
                        var allNames = MainActivity.GetAllConnectionNames(this);
                        inputName.TextChanged += (s, e) => {
                            var isInputRight = !allNames.Contains(inputName.Text) && !(inputName.Text.Replace(" ", "") == "");
                            btConnectionDialog.GetButton((int)DialogButtonType.Positive).Enabled = isInputRight;
                        };
                    }
                }
            // Runs after any OK result that reaches this point. It persists adds from the editor,
            // edits, and the list as it stands before a save dialog is answered.
            MainActivity.SetAllConnections(this, namedConnections);
            }
        }
    }
}
