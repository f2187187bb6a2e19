/*
 * Lets the user scan for nearby Bluetooth devices, pair with one and return its address to the
 * calling activity. OnCreate asks in one request for any missing location and Bluetooth
 * permissions and builds the list adapter over an empty device list. It starts discovery at once
 * only when no request is pending; otherwise OnRequestPermissionsResult starts it. A nested
 * broadcast receiver, registered in OnCreate and unregistered in OnDestroy, adds found devices and
 * switches the progress bar, floating button and title through static fields it shares with the
 * activity. Tapping a row bonds the device and finishes with Ok and the address in the "data"
 * extra; an exception during setup finishes with Canceled.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using System.Linq;
using Android.Content.PM;
using Android;
using Android.Util;
using Android.Support.V4.Content;
using Android.Support.V4.App;
using Android.Text;
using System.Collections.Generic;
using Android.Locations;

namespace Inspector
{
    [Activity(
          Label = "Поиск Bluetooth-устройств",
          ParentActivity = typeof(ConnectionSelectorActivity),
          ScreenOrientation = ScreenOrientation.Portrait,
          LaunchMode = Android.Content.PM.LaunchMode.SingleTop)
          ]
    public class BluetoothSelectorActivity : AppCompatActivity
    {
        /// <summary>
        /// These statics let the nested receiver, which holds no reference to the activity, reach
        /// the adapter and views; they are overwritten by each OnCreate.
        /// </summary>
        public static BluetoothViewAdapter btViewAdapter;
        public static BluetoothAdapter bluetoothAdapter;
        public static ListView BluetoothListView;
        public static ProgressBar progressBar;
        /// <summary>
        /// Assigned first thing in OnCreate so the receiver and click handlers can set the title.
        /// </summary>
        public static BluetoothSelectorActivity bluetoothSelectorActivity;
        public static Android.Support.Design.Widget.FloatingActionButton FAB;
        /// <summary>
        /// Request code matched in OnRequestPermissionsResult to tell this request's answer from
        /// others.
        /// </summary>
        const int PERMISSIONS_CODE = 43;
        /// <summary>
        /// Stays null if OnCreate leaves through the catch block, because registration happens
        /// after it; OnDestroy checks this before unregistering.
        /// </summary>
        BroadcastReceiver registeredReceiver;


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            bluetoothSelectorActivity = this;
            SetContentView(Resource.Layout.activity_selector_bluetooth);
            BluetoothListView = FindViewById<ListView>(Resource.Id.listOfBluetooth);
            progressBar = FindViewById<ProgressBar>(Resource.Id.BluetoothProgressBar);

            // Backing list handed to the adapter; it starts empty and grows only as the receiver
            // reports found devices.
            var btScanResults = new List<BluetoothDevice>();
            var receiver = new BroadcastBtReceiver();
            var permissions = new List<string>();

            // DefaultAdapter is null on hardware without Bluetooth; the first use at the
            // bonded-device read then throws inside the try, and the activity finishes as
            // Canceled.
            bluetoothAdapter = BluetoothAdapter.DefaultAdapter;

            // Any exception in the permission checks, the bonded-device read or the adapter setup
            // ends the activity instead of showing a broken list.
            try
            {
                // Проверка разрешений на геопозицию (требуется для обнаружения bluetooth устройств) (стоковый функционал)

                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted)
                {
                    permissions.Add(Android.Manifest.Permission.AccessCoarseLocation);
                }
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                {
                    permissions.Add(Android.Manifest.Permission.AccessFineLocation);
                }

                // Проверка разрешений на использование bluetooth (стоковый функционал)
                if (Build.VERSION.SdkInt < BuildVersionCodes.R)
                {
                    if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Bluetooth) != Permission.Granted)
                    {
                        permissions.Add(Android.Manifest.Permission.Bluetooth);
                    }
                    if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothAdmin) != Permission.Granted)
                    {
                        permissions.Add(Android.Manifest.Permission.BluetoothAdmin);
                    }
                    if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.BluetoothPrivileged) != Permission.Granted)
                    {
                        permissions.Add(Android.Manifest.Permission.BluetoothPrivileged);
                    }
                }
                else
                {
                    if (ContextCompat.CheckSelfPermission(this, "android.permission.BLUETOOTH_SCAN") != Permission.Granted)
                    {
                        permissions.Add("android.permission.BLUETOOTH_SCAN");
                    }
                    if (ContextCompat.CheckSelfPermission(this, "android.permission.BLUETOOTH_CONNECT") != Permission.Granted)
                    {
                        permissions.Add("android.permission.BLUETOOTH_CONNECT");
                    }
                    if (ContextCompat.CheckSelfPermission(this, "android.permission.BLUETOOTH_ADVERTISE") != Permission.Granted)
                    {
                        permissions.Add("android.permission.BLUETOOTH_ADVERTISE");
                    }
                }
                // все недостающие разрешения - одним запросом: пока первый запрос не отвечен, следующие отбрасываются
                if (permissions.Count > 0)
                {
                    ActivityCompat.RequestPermissions(this, permissions.ToArray(), PERMISSIONS_CODE);
                }

                //Получение списка сопряжённых bluetooth-устройств

                var pairedDevices = bluetoothAdapter.BondedDevices.ToList();


                // The adapter also receives the addresses of connections already stored by
                // MainActivity.
                btViewAdapter = new BluetoothViewAdapter(this, btScanResults, MainActivity.GetAllConnectionAddresses(this));
                BluetoothListView.Adapter = btViewAdapter;
            }
            catch (System.Exception)
            {
                // The result carries an empty intent, and the return skips receiver registration
                // and the click handlers.
                Intent intent = new Intent();
                SetResult(Android.App.Result.Canceled, intent);
                Finish();
                return;
            }



            // при запросе разрешений поиск начнется после ответа на него (OnRequestPermissionsResult)
            bool discovery = permissions.Count == 0 && bluetoothAdapter.StartDiscovery();
            //Поиск bluetooth-устройств



            FAB = FindViewById<Android.Support.Design.Widget.FloatingActionButton>(Resource.Id.FloatingActionButton);
            // Retry button: if StartDiscovery refuses, the screen is reset to its idle state and
            // the GPS warning may appear; if it succeeds, the discovery-started broadcast hides
            // the button and shows the progress bar.
            FAB.Click += (object sender, System.EventArgs e) =>
            {
                bool discoveryStarted = bluetoothAdapter.StartDiscovery();
                if (discoveryStarted == false)
                {
                    BluetoothAdapter.DefaultAdapter.CancelDiscovery();
                    progressBar.Visibility = ViewStates.Invisible;
                    FAB.Visibility = ViewStates.Visible;
                    bluetoothSelectorActivity.Title = "Выбор Bluetooth-устройства";

                    // Если gps выключен - предупреждение
                    LocationManager manager = GetSystemService(LocationService) as LocationManager;
                    // With the GPS provider off, a non-cancelable dialog is shown whose only
                    // button opens the system location settings.
                    if (!manager.IsProviderEnabled(LocationManager.GpsProvider))
                    {
                        Android.App.AlertDialog.Builder gpsAlert = new Android.App.AlertDialog.Builder(this);
                        gpsAlert.SetTitle("Внимание!");
                        gpsAlert.SetMessage("Для корректного поиска устройств Bluetooth приложению требуется разрешение на использование GPS.");
                        gpsAlert.SetCancelable(false);
                        gpsAlert.SetPositiveButton("Ок", (sender1, e1) =>
                        {
                            Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                            StartActivity(intent);
                        });

                        gpsAlert.Create().Show();
                    }
                }
            };

            // discovery is false both when StartDiscovery failed and when a permission request is
            // pending. Example: first launch with both location permissions missing gives Count 2,
            // so the idle state and GPS warning show now and the scan begins after the user
            // answers the request.
            if (discovery == false)
            {
                BluetoothAdapter.DefaultAdapter.CancelDiscovery();
                progressBar.Visibility = ViewStates.Invisible;
                FAB.Visibility = ViewStates.Visible;
                bluetoothSelectorActivity.Title = "Выбор Bluetooth-устройства";

                // Если gps выключен - предупреждение
                LocationManager manager = GetSystemService(LocationService) as LocationManager;
                if (!manager.IsProviderEnabled(LocationManager.GpsProvider))
                {
                    Android.App.AlertDialog.Builder gpsAlert = new Android.App.AlertDialog.Builder(this);
                    gpsAlert.SetTitle("Внимание!");
                    gpsAlert.SetMessage("Для корректного поиска устройств Bluetooth приложению требуется разрешение на использование GPS.");
                    gpsAlert.SetCancelable(false);
                    gpsAlert.SetPositiveButton("Ок", (sender1, e1) =>
                    {
                        Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                        StartActivity(intent);
                    });
                    gpsAlert.Create().Show();
                }
                
            }
            else
            {
                // Hidden while a scan runs; the receiver shows it again when discovery finishes.
                FAB.Visibility = ViewStates.Gone;
            }

            // One receiver handles device-found, discovery-started and discovery-finished
            // broadcasts.
            var filter = new IntentFilter(BluetoothDevice.ActionFound); // поиск 
            filter.AddAction(BluetoothAdapter.ActionDiscoveryFinished); // конец поиска
            filter.AddAction(BluetoothAdapter.ActionDiscoveryStarted); // начало поиска

            RegisterReceiver(receiver, filter);
            registeredReceiver = receiver;


            // e.Id equals the row position because BluetoothViewAdapter.GetItemId returns the
            // position, so it indexes the adapter directly.
            BluetoothListView.ItemClick += (object sender, AdapterView.ItemClickEventArgs e) =>
            {
                try
                {
                    var selectedDevice = btViewAdapter[(int)e.Id];
                    // The device is stored app-wide before bonding, so it stays set even if
                    // bonding ends in Bond.None and the activity stays open.
                    InspectorApp.selectedBluetoothDevice = selectedDevice;
                    selectedDevice.CreateBond();
                    while (selectedDevice.BondState != Bond.Bonded)
                    {
                        if (selectedDevice.BondState == Bond.None)
                        {
                            return;
                        }
                    }


                    // Reached only once the device reports Bonded; discovery is stopped before
                    // returning the address as the "data" extra.
                    bluetoothAdapter.CancelDiscovery();
                    Intent returnIntent = new Intent();
                    returnIntent.PutExtra("data", selectedDevice.Address);
                    SetResult(Android.App.Result.Ok, returnIntent);
                    Finish();
                }
                catch (System.Exception ex)
                {
                    // Failures keep the activity open and show the exception message as a short
                    // toast.
                    Toast.MakeText(this, "Ошибка: " + ex.Message, ToastLength.Short).Show();
                }
            };
        }

        /// <summary>
        /// Starts the discovery that OnCreate held back while its permission request was pending.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            if (requestCode == PERMISSIONS_CODE)
            {
                bluetoothAdapter.StartDiscovery();
            }
        }

        /// <summary>
        /// Unregisters only when OnCreate got as far as registering the receiver.
        /// </summary>
        protected override void OnDestroy()
        {
            if (registeredReceiver != null)
            {
                UnregisterReceiver(registeredReceiver);
            }
            base.OnDestroy();
        }

        //-----------------------------------
        // Сокращения назад и вверх
        //-----------------------------------

        public override void OnBackPressed()
        {
            // Both back and up navigation stop any running scan before leaving.
            BluetoothAdapter.DefaultAdapter.CancelDiscovery();
            base.OnBackPressed();
        }

        public override bool OnSupportNavigateUp()
        {
            BluetoothAdapter.DefaultAdapter.CancelDiscovery();
            return base.OnSupportNavigateUp();
        }

        //-----------------------------------
        // Класс приёмника
        //-----------------------------------
        
        [BroadcastReceiver]
        class BroadcastBtReceiver : BroadcastReceiver
        {
            /// <summary>
            /// Runs for the three actions added to the filter in OnCreate and updates the shared
            /// adapter and views.
            /// </summary>
            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;

                if (action == BluetoothDevice.ActionFound)
                {
                    lock (this)
                    {
                        BluetoothDevice result = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                        List<BluetoothDevice> devices = btViewAdapter.GetAllData();
                        // Duplicates are filtered by address: a device reported twice in one scan,
                        // or again after a rescan, appears only once.
                        if (!devices.Select(x => x.Address).Contains(result.Address))
                        {
                            btViewAdapter.AddData(result);
                        }
                    }
                }
                else if (action == BluetoothAdapter.ActionDiscoveryStarted)
                {
                    // Scan running: progress bar shown, retry button gone, title switched to the
                    // searching text.
                    progressBar.Visibility = ViewStates.Visible;
                    BluetoothSelectorActivity.FAB.Visibility = ViewStates.Gone;
                    bluetoothSelectorActivity.Title = "Поиск Bluetooth-устройств";
                }
                else if (action == BluetoothAdapter.ActionDiscoveryFinished)
                {
                    // Scan ended: the reverse of the started branch, so the user can rescan with
                    // the button.
                    progressBar.Visibility = ViewStates.Gone;
                    BluetoothSelectorActivity.FAB.Visibility = ViewStates.Visible;
                    bluetoothSelectorActivity.Title = "Выбор Bluetooth-устройства";
                }
            }
        }
    }
}
