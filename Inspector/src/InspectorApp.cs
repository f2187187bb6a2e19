/*
 * Acts as the process-wide Android application object. It finds a supported USB adapter, opens a
 * connection to a meter, identifies the meter model, and then serves the tag reads, tag writes and
 * archive reads that the UI asks for. Connect sets up the link, registers it with the
 * communications monitor, and either takes the model from the adapter's descriptor strings or
 * autodetects it. Attach then reads the meter clock, the identifier and the day/hour settings that
 * are later used to rebuild archive timestamps. Reads and writes dispatch on the meter class:
 * Logika4L and Logika4M use the M4 protocol object, Logika6 uses the SPBus object, and most bus
 * calls run under lock(this), which is reentrant, so nested locks in the helpers do not block.
 * Disconnect clears Meter, connection and the cached unit dictionary together, while monitor
 * events drive two one-shot timers that flash the transmit and receive indicators in the main
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Bluetooth;
using Android.Runtime;
using Android.Hardware.Usb;
using Android.OS;
using Android.Util;
using Android.Support.V7.App;
using System.Xml;
using System.Threading;
using Logika.Comms.Protocols.SPBus;
using Logika.Meters;
using Logika.Comms.Protocols.M4;
using Inspector.Comms;
using Inspector.Comms.UsbSerial;
using Logika.Comms.Protocols;
using Logika.Comms.Connections;
using Logika.Utils;
using System.Globalization;
using Logika.Comms;

namespace Inspector
{
    [Application]
    public class InspectorApp : Application
    {
        public const string TAG = "Inspector";

        /// <summary>
        /// Standard Android broadcast actions for USB device attach and detach; init registers the
        /// same receiver once for each of them.
        /// </summary>
        public const string ACTION_USB_ATTACHED = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ACTION_USB_DETACHED = "android.hardware.usb.action.USB_DEVICE_DETACHED";

        /// <summary>
        /// папка для чтения пакетного файла
        /// </summary>
        public const string LOGIKA_BULK_READ_DIR = "LogikaNkp";

        /// <summary>
        /// папка для записи пакетного файла (для коммуникатора)
        /// </summary>
        public const string LOGIKA_BULK_COMMON_DIR = "Logika";

        /// <summary>
        /// папка для записи отчетов (кроме коммуникаторов)
        /// </summary>
        public const string LOGIKA_BULK_REPORT_DIR = "reports";

        /// <summary>
        /// Assigned at the very end of init, which runs from the constructor the Android runtime
        /// calls; Instance throws while this is still null.
        /// </summary>
        static InspectorApp instance;


        // supported USB devices
        Tuple<int, int>[] supportedUsbDevices;
        // USB device attach events broadcast receiver
        UsbEventBroadcastReceiver usbEventsReceiver;
        //
        public Meter Meter;
        /// <summary>
        /// Current link to the meter; IsConnected only tests this for null. Connect assigns it
        /// before the port is opened and before the meter is identified, so during detection it is
        /// non-null while Meter is still null.
        /// </summary>
        public Connection connection;
        /// <summary>
        /// Attach creates only one of m4bus and spbus, depending on the meter family; the other
        /// keeps whatever it held from an earlier session, and the read and write paths choose
        /// between them by the type of Meter.
        /// </summary>
        public M4Protocol m4bus;
        public SPBusProtocol spbus;

        /// <summary>
        /// описатель структуры интервального архива СПБус
        /// </summary>
        public ArchiveDescriptorElement[] arcStruct;

        /// <summary>
        /// Activity used for the indicator lights and toasts; every use in this class goes through
        /// ?., so calls made while it is null are skipped.
        /// </summary>
        internal MainActivity mainActivity;


        /// <summary>
        /// Guards the two indicator flags, which are written from the monitor callback and from the
        /// timer callbacks on different threads.
        /// </summary>
        static object lightsLock = new object();
        /// <summary>
        /// Each flag is set by a monitor event of its kind and cleared by its timer once
        /// LIGHT_MIN_TIME_MS pass without a newer event of that kind.
        /// </summary>
        static bool transmitting = false, receiving = false;

        // currently selected bluetooth device
        public static BluetoothDevice selectedBluetoothDevice;

        /// <summary>
        /// Constructor form used by the Android runtime to create the application object through
        /// JNI; it enables vector drawables from resources for the support library, then runs init.
        /// </summary>
        public InspectorApp(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
            AppCompatDelegate.CompatVectorFromResourcesEnabled = true;
            init();
        }

        /// <summary>
        /// Registers for USB attach/detach broadcasts, obtains the system USB manager, loads the
        /// supported vendor/product pairs from the device_filter resource and creates the indicator
        /// timers. The static instance is assigned last, so Instance only succeeds after all of
        /// this has completed.
        /// </summary>
        private void init()
        {
            usbEventsReceiver = new UsbEventBroadcastReceiver();
            // The receiver is registered once per action with separate filters; OnTerminate
            // unregisters it with a single call.
            this.RegisterReceiver(usbEventsReceiver, new IntentFilter(ACTION_USB_ATTACHED));
            this.RegisterReceiver(usbEventsReceiver, new IntentFilter(ACTION_USB_DETACHED));

            // Kept in the UsbManager property for device enumeration, permission checks and
            // opening connections.
            UsbManager = this.GetSystemService(Context.UsbService) as UsbManager;

            // список поддерживаемых USB устройств
            XmlReader reader = this.Resources.GetXml(Resource.Xml.device_filter);
            // Moves the reader onto the root element so that ReadOuterXml returns the whole filter
            // document for XmlDocument to parse.
            reader.MoveToContent();
            List<Tuple<int, int>> devices = new List<Tuple<int, int>>();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reader.ReadOuterXml());
            // Each usb-device element contributes one vendor/product pair, in document order;
            // duplicates are kept as they are.
            XmlNodeList nodes = doc.DocumentElement.GetElementsByTagName("usb-device");
            reader.Close();
            foreach (XmlElement el in nodes)
            {
                // Convert.ToInt32 parses the attribute as a decimal number, so the resource must
                // hold decimal IDs. A missing attribute yields an empty string, which makes
                // Convert throw, and the exception propagates out of the constructor.
                int vendorId = Convert.ToInt32(el.GetAttribute("vendor-id"));
                int productId = Convert.ToInt32(el.GetAttribute("product-id"));
                devices.Add(new Tuple<int, int>(vendorId, productId));
            }
            supportedUsbDevices = devices.ToArray();

            // A dueTime and period of -1 create the timers stopped; BusMonitor_MonitorEvent arms
            // each one for a single shot with Change.
            rxLightTimer = new System.Threading.Timer(onRxLightTimeout, this, -1, -1);
            txLightTimer = new System.Threading.Timer(onTxLightTimeout, this, -1, -1);

            Log.Debug(TAG, "InspectorApp instance created");
            instance = this;
        }

        public override void OnTerminate()
        {
            // Unregisters the single receiver instance that init registered for both USB actions.
            this.UnregisterReceiver(usbEventsReceiver);
        }

        public event Action EvtBeforeConnect;
        public event Action<string> EvtAfterConnect;
        public event Action<string> EvtDisconnect;
        /// <summary>
        /// Assigns with = rather than +=, so each call replaces every handler attached before,
        /// including any added with +=; only the last caller's three callbacks receive connect and
        /// disconnect notifications.
        /// </summary>
        internal void AttachEvents(Action onBeforeConnect, Action<string> onAfterConnect, Action<string> onDisconnect)
        {
            EvtBeforeConnect = onBeforeConnect;
            EvtAfterConnect = onAfterConnect;
            EvtDisconnect = onDisconnect;
        }

        /// <summary>
        /// Unit-of-measure lookup for Logika4 meters, built lazily by readEUInfo. Disconnect sets
        /// it back to null, and so does a successful Logika4M write to a tag whose name contains
        /// the unit marker; either forces a rebuild on the next read.
        /// </summary>
        private Dictionary<string, string> euDict;
        
        /// <summary>
        /// Upper bound on tags per bus request. updateTags4M uses it to batch reads, and
        /// updateTags6 uses it for both standard groups and indexed runs.
        /// </summary>
        private const int MAX_TAGS_AT_ONCE = 32;

        /// <summary>
        /// singleton экземпляр класса
        /// </summary>
        public static InspectorApp Instance
        {
            get
            {
                // The Android runtime creates the application object, not this property, so any
                // access before init has finished is treated as an error.
                if (instance == null)
                {
                    throw new Exception("app instance expected to be created by android system");
                }
                return instance;
            }
        }

        /// <summary>
        /// USB менеджер системы
        /// </summary>
        public UsbManager UsbManager
        {
            get;
            private set;
        }

        /// <summary>
        /// уникальный идентификатор прибора
        /// </summary>
        public string MeterID
        {
            get;
            private set;
        }

        /// <summary>
        /// расхождение часов прибора с системными часами
        /// </summary>
        public TimeSpan timeDiff
        {
            get;
            private set;
        }

        /// <summary>
        /// расчетные сутки (день месяца, в который формируются помесячные архивы)
        /// </summary>
        public int rd
        {
            get;
            private set;
        }

        /// <summary>
        /// час суток в который формируются посуточные архивы
        /// </summary>
        public int rh
        {
            get;
            private set;
        }

        public bool runningOnEmulator
        {
            get
            {
                // The tests are ordinary case-sensitive prefix and substring checks on Build
                // fields, joined by OR, so a single match in any one field makes the result true.
                return (Android.OS.Build.Brand.StartsWith("generic") && Android.OS.Build.Device.StartsWith("generic"))
                       || Android.OS.Build.Fingerprint.StartsWith("generic")
                       || Android.OS.Build.Fingerprint.StartsWith("unknown")
                       || Android.OS.Build.Hardware.Contains("goldfish")
                       || Android.OS.Build.Hardware.Contains("ranchu")
                       || Android.OS.Build.Model.Contains("google_sdk")
                       || Android.OS.Build.Model.Contains("Emulator")
                       || Android.OS.Build.Model.Contains("Android SDK built for x86")
                       || Android.OS.Build.Manufacturer.Contains("Genymotion")
                       || Android.OS.Build.Product.Contains("sdk_google")
                       || Android.OS.Build.Product.Contains("google_sdk")
                       || Android.OS.Build.Product.Contains("sdk")
                       || Android.OS.Build.Product.Contains("sdk_x86")
                       || Android.OS.Build.Product.Contains("vbox86p")
                       || Android.OS.Build.Product.Contains("emulator")
                       || Android.OS.Build.Product.Contains("simulator");
            }
        }


        /// <summary>
        /// Reads the manufacturer and product strings of a USB device by issuing two standard
        /// GET_DESCRIPTOR control requests for string descriptors. The string indices come from the
        /// raw device descriptor, and the device stays open only for the duration of this call.
        /// </summary>
        private void describeUsbDevice(UsbDevice device, out string manufacturer, out string product)
        {
            int MANUFACTURER_REQUEST = 6; // replacement for UsbConstants.USB_REQUEST_GET_DESCRIPTOR
            int MANUFACTURER_DESCRIPTOR = 3; // replacement for UsbConstants.USB_DT_STRING

            // OpenDevice returns null when the device cannot be opened, for example without
            // permission; the method then throws before claiming anything.
            UsbDeviceConnection devConn = this.UsbManager.OpenDevice(device);
            if (devConn == null)
            {
                throw new Exception("невозможно открыть устройство");
            }
            try
            {
                UsbInterface iface = device.GetInterface(0);
                // Interface 0 is claimed with force set to true before the control transfers are
                // issued.
                devConn.ClaimInterface(iface, true);
                // The raw descriptors begin with the 18-byte standard device descriptor, in which
                // offsets 14 and 15 hold the string indices of the manufacturer and the product.
                byte[] descriptors = devConn.GetRawDescriptors();
                byte[] bArray = new byte[255];

                int manufacturerId, productId;
                manufacturerId = descriptors[14] /* iManufacturer */;
                productId = descriptors[15] /* iProduct */;

                // wValue carries the descriptor type in its high byte and the string index in its
                // low byte; string index 1 gives (3 << 8) | 1 = 0x0301. The returned size sz
                // counts the bytes written into bArray.
                int sz = devConn.ControlTransfer(UsbAddressing.In, MANUFACTURER_REQUEST,
                    ((MANUFACTURER_DESCRIPTOR << 8) | manufacturerId), 0, bArray, 255, 0);
                // A string descriptor starts with a length byte and a type byte, followed by
                // UTF-16LE text, so decoding skips those 2 bytes and covers the remaining sz - 2
                // bytes.
                manufacturer = Encoding.Unicode.GetString(bArray, 2, sz - 2);

                sz = devConn.ControlTransfer(UsbAddressing.In, MANUFACTURER_REQUEST,
                    ((MANUFACTURER_DESCRIPTOR << 8) | productId), 0, bArray, 255, 0);
                product = Encoding.Unicode.GetString(bArray, 2, sz - 2);
            }
            finally
            {
                // Closing in finally releases the device handle even when a transfer or the
                // decoding throws.
                devConn.Close();
            }
        }

        /// <summary>
        /// список USB устройств, подключенных в данный момент
        /// </summary>
        /// <returns>список экземпляров UsbDevice</returns>
        public List<UsbDevice> GetUsbDevices()
        {
            // Copies the values of UsbManager.DeviceList into a new list at call time; with
            // nothing attached the result is an empty list, not null.
            List<UsbDevice> ret = new List<UsbDevice>();
            foreach (var devName in UsbManager.DeviceList.Keys)
            {
                ret.Add(UsbManager.DeviceList[devName]);
            }
            return ret;
        }

        /// <summary>
        /// определяет, подключено ли (в данный момент) поддерживаемое USB устройство
        /// </summary>
        /// <returns>экземпляр UsbDevice или null</returns>
        public UsbDevice GetSupportedUSBDevice()
        {
            // Returns the first attached device, in DeviceList order, whose vendor and product IDs
            // both match one of the pairs loaded by init, or null when none match. It takes the
            // same lock as the bus operations, so it waits while a read or write is in progress.
            lock (this)
            {
                List<UsbDevice> usbDevices;
                usbDevices = GetUsbDevices();
                foreach (var ud in usbDevices)
                {
                    if (supportedUsbDevices.Any(x => ud.VendorId == x.Item1 && ud.ProductId == x.Item2))
                    {
                        return ud;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// определяет, установлено ли соединение
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Turns true in Connect as soon as a connection object is assigned, before the
                // port is opened or the meter is found, and false after Disconnect.
                return connection != null;
            }
        }

        /// <summary>
        /// Autodetects the meter model over the already opened connection, starting from an unknown
        /// baud rate, with firmware and address queries in pack mode and a timeout in milliseconds.
        /// The reported address, byte count and service reply are discarded, and Connect treats a
        /// null result as meter not found.
        /// </summary>
        private Meter detectMeter(UsbDevice dev, int timeout)
        {
            Meter meter = null;

            if (meter == null)
            {
                byte[] deviceAddress;

                int bytesRead;
                string serviceReply;
                bool askFirmware = true, askAddress = true, packMode = true;

                lock (this)
                {
                    meter = Protocol.AutodetectSPT(connection, BaudRate.Unknown, timeout,
                        askFirmware, askAddress, packMode,
                        null, null, out deviceAddress, out bytesRead, out serviceReply);
                }
            }
            return meter;
        }

        /// <summary>
        /// Overload used by the USB path of Connect, with a timeout of 1000 ms.
        /// </summary>
        private Meter detectMeter(UsbDevice dev)
        {
            return detectMeter(dev, 1000);
        }

        /// <summary>
        /// Binds an identified meter to the open connection: it creates the protocol object for the
        /// meter family, computes the clock offset, and fills MeterID, rd and rh, which
        /// requestArchiveRecordsM4 later uses to rebuild timestamps. Any other meter class throws,
        /// and Connect turns that into its error message and a disconnect.
        /// </summary>
        private void Attach(Meter m)
        {
            lock (this)
            {
                this.Meter = m;
                // Defaults kept when the meter does not report these settings: day 1 of the month
                // and hour 0.
                rd = 1;
                rh = 0;

                if (Meter is Logika4)
                {

                    m4bus = new M4Protocol(BaudRate.Unknown);
                    m4bus.connection = connection;

                    // Selects the SYS channel at address 0xFF before the clock and tag reads that
                    // follow.
                    m4bus.SelectDeviceAndChannel(Meter as Logika4, 0xFF, M4_MeterChannel.SYS);

                    DateTime devClock = m4bus.GetDeviceClock(Meter, null, 0xFF);
                    // timeDiff is meter time minus phone time: a meter showing 12:00:05 while the
                    // phone shows 12:00:00 gives +5 s, and a meter that runs behind gives a
                    // negative span.
                    this.timeDiff = devClock - DateTime.Now;

                    Dictionary<string, DataTag> tags = new Dictionary<string, DataTag>();
                    // Only names found in the meter's ОБЩ tag table are added, so the dictionary
                    // can hold fewer than three entries.
                    string[] names = { "ИД", "СР", "ЧР" };
                    foreach (var name in names)
                    {
                        DataTagDef tg = m.Tags.Find("ОБЩ", name);
                        if (tg != null)
                            tags.Add(name, new DataTag(tg, 0));
                    }
                    // Called while this lock is held; C# locks are reentrant for the same thread,
                    // so the lock(this) inside RefreshTags does not block. Meter is already
                    // assigned above, and RefreshTags needs it to pick the update routine.
                    RefreshTags(tags.Values.ToArray(), true);

                    MeterID = Convert.ToString(tags["ИД"]?.Value);
                    // rd and rh are taken only when both tags exist; otherwise they keep the
                    // defaults set above. Convert.ToByte throws for values outside 0..255, and
                    // that exception leaves Attach and reaches the catch in Connect.
                    if (tags.ContainsKey("СР") && tags.ContainsKey("ЧР"))
                    {
                        rd = Convert.ToByte(tags["СР"].Value);
                        rh = Convert.ToByte(tags["ЧР"].Value);
                    }
                }
                else if (Meter is Logika6)
                {
                    // The SPBus branch reads the clock, then three channel-0 parameters in one
                    // request. Results come back in request order, so vals[0] becomes MeterID,
                    // vals[1] the hour rh and vals[2] the day rd.
                    spbus = new SPBusProtocol(true);
                    spbus.connection = connection;

                    DateTime devClock = spbus.GetDeviceClock(Meter, null, null);
                    this.timeDiff = devClock - DateTime.Now;

                    string[] vals, eus;
                    spbus.readTags(null, null, "", new int[] { 0, 0, 0 }, new int[] { 8, 24, 25 }, out vals, out eus);
                    MeterID = vals[0];
                    rh = Convert.ToInt32(vals[1]);
                    rd = Convert.ToInt32(vals[2]);
                }
                else throw new Exception(string.Format("Прибор {0} не поддерживается", m.Caption));
            }
        }


        /// <summary>
        /// Timer callback, run on a thread-pool thread LIGHT_MIN_TIME_MS after the last receive
        /// event; it clears the flag under the lock and pushes both flags to the activity outside
        /// it.
        /// </summary>
        private static void onRxLightTimeout(object app)
        {
            lock (lightsLock)
                receiving = false;

            Instance.mainActivity?.SetIOLights(transmitting, receiving);
        }
        /// <summary>
        /// Transmit counterpart of onRxLightTimeout, driven by txLightTimer.
        /// </summary>
        private static void onTxLightTimeout(object app)
        {
            lock (lightsLock)
                transmitting = false;

            Instance.mainActivity?.SetIOLights(transmitting, receiving);
        }


        /// <summary>
        /// One-shot timers created stopped in init. Restarting one with Change on every event keeps
        /// its light on for as long as traffic keeps arriving within LIGHT_MIN_TIME_MS.
        /// </summary>
        private System.Threading.Timer rxLightTimer, txLightTimer;

        /// <summary>
        /// Subscribed to the communications monitor in Connect. Transmit and receive events set
        /// their flag and restart the matching timer for 150 ms, so packets arriving 50 ms apart
        /// keep a light lit until 150 ms after the last one; comm errors are only logged. The
        /// activity is updated on every event, with the flags read after the lock is released.
        /// </summary>
        void BusMonitor_MonitorEvent(Logika.Comms.Connections.Connection sender, Logika.Comms.Connections.Connection.MonitorEvent mEvt)
        {
            if (mEvt.evtType == Connection.MonitorEventType.Transmit)
            {
                lock (lightsLock)
                {
                    transmitting = true;
                    txLightTimer.Change(LIGHT_MIN_TIME_MS, -1);
                }
            }
            else if (mEvt.evtType == Connection.MonitorEventType.Receive)
            {
                lock (lightsLock)
                {
                    receiving = true;
                    rxLightTimer.Change(LIGHT_MIN_TIME_MS, -1);
                }
            }
            else if (mEvt.evtType == Connection.MonitorEventType.CommError)
            {
                Log.Debug(TAG, " !! error: " + mEvt.info);
            }

            // update gui
            InspectorApp.Instance.mainActivity?.SetIOLights(transmitting, receiving);
        }

        /// <summary>
        /// соединиться с прибором через поддерживаемое USB устройство
        /// </summary>
        /// <param name="bForceReconnect">переконнектиться даже есть уже имеется маркер от USBManager</param>
        /// <returns>null при успехе, сообщение об ошибке при неудаче</returns>
        public string Connect(bool bForceReconnect)
        {
            // USB path: tears down any previous session, waits 500 ms, raises EvtBeforeConnect,
            // then opens a link to the first supported adapter and identifies the meter. It
            // returns null on success, and also in the early exits where no connection object was
            // created; otherwise it returns an error message. The finally block passes that same
            // value to EvtAfterConnect on every path after the device lookup.
            lock (this)
            {
                // Disconnect runs with a null reason even when nothing is connected, so
                // EvtDisconnect is raised at the start of every connect attempt.
                Disconnect(null);
                Thread.Sleep(500);

                this.EvtBeforeConnect?.Invoke();

                UsbDevice dev = GetSupportedUSBDevice();

                string ret = null;

                try
                {
                    // Assigning ret inside the return statement makes the message visible to the
                    // finally block that raises EvtAfterConnect.
                    if (dev == null)
                        return ret = "Поддерживаемые USB устройства не обнаружены";

                    // Without USB permission the device is dropped: connection stays null, and the
                    // method returns null without reporting an error to EvtAfterConnect.
                    if (dev != null && !this.UsbManager.HasPermission(dev))
                    {
                        // без USB разрешения подключение не выполняется
                        ret = null;
                        dev = null;
                    }
                    try
                    {
                        // если выбрано устройство, но оно оказалось не на связи
                        // о его коннекте говорим, что оно без прибора
                        this.connection = null;

                        Meter m = null;
                        if (dev != null)
                        {
                            // Adapters matching this CDC-ACM vendor/product pair are identified
                            // through their descriptor strings. When the manufacturer string
                            // matches, the meter model is taken from the product string, and m is
                            // already set, which skips autodetection later.
                            if (dev.VendorId == UsbId.VENDOR_STM && dev.ProductId == UsbId.STM_CDCACM)
                            {
                                string productStr, manufStr;
                                describeUsbDevice(dev, out manufStr, out productStr);
                                if (manufStr.ToUpper() == "LOGIKA")
                                {
                                    // The product string is compared, ignoring case, with each
                                    // supported meter's class name minus its first character.
                                    // SingleOrDefault returns null for no match and throws for
                                    // more than one match, and the catch below turns that
                                    // exception into the returned message.
                                    m = Meter.SupportedMeters.SingleOrDefault(x => x.GetType().Name.Substring(1).Equals(productStr, StringComparison.OrdinalIgnoreCase));
                                    if (m != null)
                                    {
                                        this.connection = new CdcConnection(UsbManager, dev.VendorId, dev.ProductId);
                                    }
                                    else
                                    {
                                        // An unknown product raises a disconnect with a reason but
                                        // leaves connection null, so the method then returns null;
                                        // an adapter with any other manufacturer string also
                                        // leaves connection null.
                                        Disconnect("неподдерживаемое CDC устройство");
                                    }
                                }
                            }
                            else
                            {
                                Type _;
                                // Any other adapter is used only if UsbComConnection.Probe
                                // recognises its vendor and product IDs.
                                if (UsbComConnection.Probe(dev.VendorId, dev.ProductId, out _))
                                {
                                    this.connection = new UsbComConnection(UsbManager, dev.VendorId, dev.ProductId);
                                }
                            }
                        }

                        // Reached with a null connection when permission was missing or no
                        // connection type matched; the outer finally still reports the null
                        // result.
                        if (this.connection == null)
                        {
                            // что-то пошло не так
                            return null;
                        }
                        // The monitor is reset and given only the new connection before the
                        // handler is subscribed, so its events drive the indicator lights for this
                        // session.
                        Logika.Comms.Monitor.Instance.Reset();
                        Logika.Comms.Monitor.Instance.RegisterConnection(connection);
                        Logika.Comms.Monitor.Instance.MonitorEvent += BusMonitor_MonitorEvent;

                        // The port is opened before autodetection, which talks over it; when the
                        // CDC descriptor already named the meter, detection is skipped.
                        connection.Open();
                        if (m == null)
                            m = detectMeter(dev);
                        if (m != null)
                        {
                            Attach(m);
                        }
                        else
                        {
                            // ret is set before Disconnect, so the caller gets this message while
                            // EvtDisconnect receives its own reason text.
                            ret = "Прибор не обнаружен";
                            Disconnect("прибор не обнаружен");
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while opening, detecting or attaching becomes the returned
                        // message; Disconnect(null) then closes the link and clears Meter and the
                        // unit dictionary.
                        ret = e.Message;
                        Disconnect(null);
                    }
                }
                finally
                {
                    EvtAfterConnect?.Invoke(ret);
                }
                return ret;
            }
        }

        /// <summary>
        /// Same sequence as the USB overload, but the connection object comes from the caller. It
        /// still looks up a supported USB device and passes the result, possibly null, to
        /// detectMeter together with the caller's timeout in milliseconds.
        /// </summary>
        public string Connect(Connection connectionData, bool bForceReconnect, int timeout)
        {
            lock (this)
            {
                Disconnect(null);
                Thread.Sleep(500);

                this.EvtBeforeConnect?.Invoke();

                UsbDevice dev = GetSupportedUSBDevice();

                string ret = null;

                try
                {
                    Meter m = null;
                    // если выбрано устройство, но оно оказалось не на связи
                    // о его коннекте говорим, что оно без прибора
                    this.connection = connectionData;
                    // A null connectionData ends the attempt after EvtBeforeConnect with a null
                    // result, which the finally block passes to EvtAfterConnect.
                    if (this.connection == null)
                    {
                        // что-то пошло не так
                        return null;
                    }
                    Logika.Comms.Monitor.Instance.Reset();
                    Logika.Comms.Monitor.Instance.RegisterConnection(connection);
                    Logika.Comms.Monitor.Instance.MonitorEvent += BusMonitor_MonitorEvent;

                    connection.Open();
                    // m is always null at this point, so this path always autodetects the meter.
                    if (m == null)
                        m = detectMeter(dev, timeout);
                    if (m != null)
                    {
                        Attach(m);
                    }
                    else
                    {
                        ret = "Прибор не обнаружен";
                        Disconnect("прибор не обнаружен");
                    }
                }
                catch (Exception e)
                {
                    ret = e.Message;
                    Disconnect(null);
                }
                finally
                {
                    EvtAfterConnect?.Invoke(ret);
                }
                return ret;
            }
        }

        /// <summary>
        /// Runs the blocking Connect on a dedicated long-running task and discards the string it
        /// returns; the caller learns the outcome only through EvtAfterConnect and EvtDisconnect.
        /// </summary>
        internal void ConnectAsync(bool bForceReconnect)
        {
            Task.Factory.StartNew(() =>
            {
                return Connect(bForceReconnect);

            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Same as the overload above, for a connection object supplied by the caller.
        /// </summary>
        internal void ConnectAsync(Connection connection, bool bForceReconnect, int timeout)
        {
            Task.Factory.StartNew(() =>
            {
                return Connect(connection, bForceReconnect, timeout);

            }, TaskCreationOptions.LongRunning);
        }


        /// <summary>
        /// отсоединиться от текущего устройства
        /// </summary>
        public void Disconnect(string reason)
        {
            // Close errors are ignored, so once a connection existed its monitor registration, the
            // connection itself, Meter and the unit dictionary are all cleared. m4bus, spbus,
            // MeterID, rd, rh and timeDiff keep their last values.
            if (connection != null)
            {
                try
                {
                    this.connection.Close();
                }
                catch (Exception)
                {
                }
                Logika.Comms.Monitor.Instance.UnregisterConnection(connection);
                connection = null;
                this.Meter = null;
                euDict = null;
            }
            try
            {
                // Handler exceptions are swallowed so the UI callback cannot make Disconnect fail;
                // with no connection, raising this event is all the method does.
                EvtDisconnect?.Invoke(reason);
            }
            catch
            { }
        }

        // служебный метод - получения описателя тега по имени
        DataTagDef FindSysTag(string name)
        {
            // Returns the first tag of Meter with this name and the Sys kind; First throws when
            // there is none.
            return Meter.Tags.All.First(x => x.Name == name && x.Kind == TagKind.Sys);
        }


        /// <summary>
        /// метод читает ОБЩ:ЕИ и строит таблицу для интерпретация кодов ЕИ
        /// </summary>
        void readEUInfo()
        {
            // Built once per connection: the Messages group of well-known tags is read in one M4
            // request and passed to BuildEUDict on the Logika4 meter. readArchive calls this only
            // for Logika4 meters.
            if (euDict == null)
            {
                Dictionary<ImportantTag, DataTag[]> tags = Meter.GetWellKnownTags();
                DataTag[] wellknown = null;
                if (tags.ContainsKey(ImportantTag.Messages))
                {
                    // обновляем все сразу
                    wellknown = tags[ImportantTag.Messages];

                    // When called through RefreshTags this read is covered by its lock, even
                    // though updateTags4L and updateTags4M call readEUInfo after leaving their own
                    // lock.
                    m4bus.UpdateTags(null, 0xFF, wellknown);
                }
                euDict = (Meter as Logika4).BuildEUDict(wellknown);

            }
        }

        /// <summary>
        /// считывает текущие значения мгновенных данных тегов
        /// </summary>
        /// <param name="vtags"></param>
        /// <param name="canUseCache"></param>
        internal void RefreshTags(DataTag[] vtags, bool canUseCache)
        {
            // Does nothing without a connection. Values are written into the given DataTag
            // objects. A communication exception leads to one retry, and after a second failure
            // the tags keep whatever the partial reads left. Any other exception disconnects with
            // its message. Meter classes other than the three handled leave the tags unchanged.
            if (connection != null)
            {
                // учитывая, что связь может быть прервана
                lock (this)
                {
                    for (int attempts = 0; attempts < 2; attempts++)
                    {
                        try
                        {
                            if (Meter is Logika4L)
                            {
                                updateTags4L(vtags, canUseCache);
                            }
                            else if (Meter is Logika4M)
                            {
                                updateTags4M(vtags);
                            }
                            else if (Meter is Logika6)
                            {
                                updateTags6(vtags);
                            }
                            // Returning here ends the retry loop after a pass with no exception.
                            return; // выполнили без ошибки
                        }
                        catch (Exception ex)
                        {
                            // ошибки связи не разрывают соединение - повторяем запрос,
                            // прочие ошибки приводят к отключению
                            if (!(ex is ECommException))
                            {
                                Disconnect(ex.Message);
                                return;
                            }

                            // attempts is 0 on the first failure, which loops once more; at 1 the
                            // method gives up without raising, so callers must cope with stale
                            // values.
                            if (attempts == 1)
                            {
                                // с двух попыток запросить данные не удалось
                                return;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// When canUseCache is false, the flash-backed values of these tags are invalidated first,
        /// so UpdateTags fetches them from the meter again. Attach passes true;
        /// GetCurrentDeviceInfo passes false for the checksum tag. After the read, each tag's EU is
        /// looked up in the unit dictionary by its Units field.
        /// </summary>
        private void updateTags4L(DataTag[] vtags, bool canUseCache)
        {
            lock (this)
            {
                if (!canUseCache)
                {
                    // вытаскиваем из памяти прибора все нужные нам флешовые тэги
                    m4bus.InvalidateFlashCache4L(0xFF, vtags);
                }
                m4bus.UpdateTags(null, 0xFF, vtags);
            }
            // обновляем словарь единиц измерения
            readEUInfo();
            // отображаем единицы измерения
            foreach (DataTag t in vtags)
            {
                t.EU = Logika4.getEU(euDict, (t.def as TagDef4L).Units);
            }
        }

        /// <summary>
        /// Sends channel/ordinal pairs in batches of at most MAX_TAGS_AT_ONCE. With 70 tags the
        /// batches are sent at i = 31, 63 and 69, holding 32, 32 and 6 tags. Reply slot j belongs
        /// to vtags[i + 1 - count + j], so at i = 63 slot 0 maps to vtags[32]. Each tag gets its
        /// value, the operative flag and the phone's current time, then its units.
        /// </summary>
        private void updateTags4M(DataTag[] vtags)
        {
            List<int> chans = new List<int>();
            List<int> ords = new List<int>();
            for (int i = 0; i < vtags.Length; i++)
            {
                var tag = vtags[i];
                chans.Add(tag.Channel.No);
                ords.Add(tag.Ordinal);

                if (ords.Count == MAX_TAGS_AT_ONCE || i == vtags.Length - 1)
                {
                    object[] vals = null;
                    bool[] opers = null;

                    lock (this)
                    {
                        vals = m4bus.readTagsM4(Meter as Logika4M, 0xFF, chans.ToArray(), ords.ToArray(), out opers);
                    }

                    for (int j = 0; j < ords.Count; j++)
                    {
                        DataTag t = vtags[i + 1 - ords.Count + j];
                        t.Value = vals[j];
                        t.Oper = opers[j];
                        t.TimeStamp = DateTime.Now;
                    }
                    chans.Clear();
                    ords.Clear();
                }
            }

            // обновляем словарь единиц измерения
            readEUInfo();
            // отображаем единицы измерения
            foreach (DataTag t in vtags)
            {
                t.EU = Logika4.getEU(euDict, (t.def as TagDef4M).Units);
            }
        }

        /// <summary>
        /// Reads a run of consecutive indices of one indexed parameter in a single request. The
        /// start is the first tag's index and the count is last minus first plus one, so indices
        /// 4..7 give start 4 and count 4. The list is cleared afterwards so updateTags6 can reuse
        /// it; updateTags6 only builds runs without gaps.
        /// </summary>
        private void updIdxTags6(List<DataTag> iTags)
        {
            var first = iTags[0];
            var last = iTags[iTags.Count - 1];

            lock (this)
            {
                string[] vals, eus;
                spbus.readIndexTags(null, null, "", first.Channel.No, first.Ordinal, first.Index.Value, last.Index.Value - first.Index.Value + 1, out vals, out eus);
                for (int j = 0; j < iTags.Count; j++)
                {
                    iTags[j].Value = vals[j];
                    iTags[j].EU = eus[j];
                    iTags[j].TimeStamp = DateTime.Now;
                }
            }
            iTags.Clear();
        }

        /// <summary>
        /// Reads a group of non-indexed tags in one request, assigns values and units from the
        /// reply in request order, stamps each tag with the phone's time, and clears the list.
        /// </summary>
        private void updStdTags6(List<DataTag> tags)
        {
            int[] chans = new int[tags.Count];
            int[] ords = new int[tags.Count];
            for (int i = 0; i < tags.Count; i++)
            {
                chans[i] = tags[i].Channel.No;
                ords[i] = tags[i].Ordinal;
            }

            lock (this)
            {
                string[] vals, eus;
                spbus.readTags(null, null, "", chans, ords, out vals, out eus);
                for (int j = 0; j < ords.Length; j++)
                {
                    tags[j].Value = vals[j];
                    tags[j].EU = eus[j];
                    tags[j].TimeStamp = DateTime.Now;
                }
            }
            tags.Clear();
        }

        /// <summary>
        /// Walks the tags in order and reads a pending group whenever the kind changes. An indexed
        /// tag joins the current run only if it shares channel and ordinal with the run's first
        /// tag, continues the last index by one, and the run holds fewer than MAX_TAGS_AT_ONCE
        /// entries; otherwise the run is read and a new one starts. For (ch 1, ord 3, idx 0),
        /// (1,3,1), (1,3,3) this sends one request for indices 0–1 and another for index 3. An
        /// empty array sends no request.
        /// </summary>
        private void updateTags6(DataTag[] vtags)
        {
            List<DataTag> iTags = new List<DataTag>();
            List<DataTag> sTags = new List<DataTag>();

            for (int i = 0; i < vtags.Length; i++)
            {
                var tag = vtags[i];

                if (tag.Index != null)
                {
                    // A pending standard group is read before an indexed run starts or grows, so
                    // requests follow the order of the input.
                    if (sTags.Count > 0)
                        updStdTags6(sTags);

                    if (iTags.Count == 0)
                    {
                        iTags.Add(tag);
                    }
                    else
                    {
                        var first = iTags[0];
                        var last = iTags[iTags.Count - 1];

                        if (tag.Ordinal != first.Ordinal || tag.Channel.No != first.Channel.No || 
                            tag.Index.Value != last.Index.Value + 1 || iTags.Count >= MAX_TAGS_AT_ONCE)
                        {
                            updIdxTags6(iTags);
                        }
                        iTags.Add(tag);
                    }
                }
                else
                {
                    if (iTags.Count > 0)
                        updIdxTags6(iTags);

                    // The check runs before adding, so the 33rd consecutive standard tag triggers
                    // a read of the first 32.
                    if (sTags.Count >= MAX_TAGS_AT_ONCE)
                        updStdTags6(sTags);

                    sTags.Add(tag);
                }

                // Final flush: at most one list can be non-empty here, because switching kind
                // always empties the other list.
                if (i == vtags.Length - 1)
                {
                    if (iTags.Count > 0)
                        updIdxTags6(iTags);
                    if (sTags.Count > 0)
                        updStdTags6(sTags);
                }
            }
        }


        /// <summary>
        /// Writes a value given as text and returns a message: empty on success, a description
        /// otherwise. The branch is chosen by the tag definition type, and the whole write runs
        /// under the bus lock; any other definition type throws.
        /// </summary>
        internal string WriteTag(DataTag vtag, string newValue, bool setOperative)
        {
            lock (this)
            {
                if (vtag.def is DataTagDef6)
                {
                    var tag = (DataTagDef6)vtag.def;
                    var res = spbus.writeTag(null, null, "", vtag.Channel.No, tag.Ordinal, tag.Index, newValue, false);
                    // The meter's reply is interpreted by prefix, ignoring case: the
                    // write-protection and invalid-value replies become short descriptions, any
                    // other non-blank reply is quoted, and a blank reply is returned unchanged as
                    // success.
                    if (res.ToLower().StartsWith("не вводится"))
                    {
                        res = "защита от записи";
                    }
                    else if (res.ToLower().StartsWith("значение"))
                    {
                        res = "недопустимое значение";
                    }
                    else if (res.Trim().Length > 0)
                    {
                        res = "ответ прибора: \"" + res + "\"";
                    }
                    
                    return res;
                }
                else if (vtag.def is TagDef4M)
                {
                    // Whitespace-only input is sent as a null value. A non-null first entry in the
                    // result carries an error code, and its description is returned.
                    object value = string.IsNullOrEmpty(newValue.Trim()) ? null : newValue;
                    var wt = new TagWriteData()
                    {
                        channel = vtag.Channel.No,
                        ordinal = vtag.Ordinal,
                        value = value,
                        oper = setOperative
                    };
                    var res = m4bus.WriteParamsM4(Meter as Logika4M, 0xFF, new TagWriteData[] { wt });
                    if (res[0] != null)
                    {
                        return ((ErrorCode)res[0].Value).GetDescription();
                    }
                    else
                    {
                        // A successful write to a tag whose name contains the unit marker drops
                        // the cached unit dictionary, so the next read rebuilds it with the new
                        // units.
                        if (vtag.Name.Contains("ЕИ"))
                            euDict = null;

                        return "";
                    }
                }
                else if (vtag.def is TagDef4L)
                {
                    int chNo = vtag.Channel.No;
                    int ord = vtag.Ordinal;
                    // For Logika4L an empty or whitespace entry skips the write and reports
                    // success.
                    object value = string.IsNullOrEmpty(newValue.Trim()) ? null : newValue;
                    if (value == null)
                        return "";

                    m4bus.WriteParameterL4(Meter as Logika4L, 0xFF, (byte)chNo, ord, value.ToString(),
                        setOperative);
                    return "";
                }
                else
                {
                    throw new Exception("unsupported tag type");
                }
            }
        }

        /// <summary>
        /// Minimum on-time in milliseconds of each indicator after the last monitor event of its
        /// kind.
        /// </summary>
        private const int LIGHT_MIN_TIME_MS = 150;

        /// <summary>
        /// Collects archive records for [start, end] into a common ArchiveRecord list. M4 meters
        /// are paged forward from start using the next-time value each request returns; Logika6
        /// paths move end to the boundary each reply returns. EUs receives per-field units. Errors
        /// on the Logika6 path are shown as a toast, and the records read so far are returned.
        /// </summary>
        public ArchiveRecord[] readArchive(ArchiveDef ar, int chNo, DateTime start, DateTime end, 
            out string[] EUs)
        {
            if (Meter is Logika4)
            {
                readEUInfo();
            }

            // Field definitions come from the archive's own meter model, filtered by archive type.
            // For Logika4 their units come from the unit dictionary; for Logika6 the entries stay
            // null unless the interval branch replaces EUs.
            ArchiveFieldDef[] flds = ar.Meter.ArchiveFields.Where(x => x.ArchiveType == ar.ArchiveType).ToArray();
            EUs = new string[flds.Length];

            for (int i = 0; i < flds.Length; i++)
            {
                if (Meter is Logika4)
                {
                    EUs[i] = Logika4.getEU(euDict, (flds[i] as ArchiveFieldDef4).Units);
                }
            }

            // s is the lower bound of the range still to read; ss and se receive the record and
            // boundary times that the protocol calls return.
            DateTime s = start, ss = start, se = start;
            List<ArchiveRecord> readings = new List<ArchiveRecord>();

            if (Meter is Logika4)
            {
                SerialConnection sc = m4bus.connection as SerialConnection;
                BaudRate old = BaudRate.Unknown;
                BaudRate maxBr = (BaudRate)(Meter as Logika4).MaxBaudRate;
                // Only serial links slower than the meter's maximum are sped up. old stays Unknown
                // when no change was made or the change failed, and the finally block restores the
                // original speed only when old holds a rate.
                if (sc != null && sc.BaudRate < maxBr)
                {
                    lock (this)
                    {
                        old = sc.BaudRate;
                        try
                        {
                            m4bus.SetBusSpeed(Meter as Logika4, 0xFF, (BaudRate)(Meter as Logika4).MaxBaudRate, (M4_MeterChannel)(byte)chNo);
                        }
                        // catch - если не получилось изменить скорость - пробуем читать по старой
                        catch (Exception ex)
                        {
                            mainActivity?.ShowToast("ошибка изменения скорости: " + ex.Message, Android.Views.GravityFlags.Center, 0);
                            old = BaudRate.Unknown;
                        }
                    }
                }
                try
                {
                    while (s <= end)
                    {
                        // читаем порцию архива
                        M4ArchiveRecord[] q = requestArchiveRecordsM4(ar, chNo, s, end, out ss);
                        foreach (M4ArchiveRecord arch in q)
                        {
                            // Records in a page that fall outside [s, end] are dropped.
                            if (arch.dt >= s && arch.dt <= end)
                            {
                                readings.Add(new ArchiveRecord
                                {
                                    timestamp = arch.dt,
                                    values = arch.values
                                });
                            }
                        }

                        // A MinValue next time means no more data, and a next time after end means
                        // the range is covered; otherwise the next page starts at ss.
                        if (ss == DateTime.MinValue)
                        {
                            break;
                        }
                        else if (ss > end)
                            break;
                        s = ss;
                    }
                }
                finally
                {
                    // The original speed is restored even when reading throws; a failed restore is
                    // only shown as a toast.
                    if (old != BaudRate.Unknown)
                    {
                        try
                        {
                            m4bus.SetBusSpeed(Meter as Logika4, 0xFF, old, (M4_MeterChannel)(byte)chNo);
                        }
                        catch (Exception ex)
                        {
                            mainActivity?.ShowToast("ошибка изменения скорости: " + ex.Message, Android.Views.GravityFlags.Center, 0);
                        }
                    }
                }
            }
            else if (Meter is Logika6)
            {
                // Single throws unless exactly one archive of this type is defined; that exception
                // lands in the catch below like a read error.
                ArchiveDef6 ad = (ArchiveDef6)Meter.Archives.Single(x => x.ArchiveType == ar.ArchiveType);
                try
                {
                    if (ad.ArchiveType.IsIntervalArchive)
                    {
                        // получаем карту архива
                        arcStruct = spbus.readRecordsDescriptor(null, null, "", ad.Ordinal);
                        ArchiveDescriptorElement[] descr = arcStruct;
                        int[] ords = descr.Select(x => x.ordinal).ToArray();
                        int[] chans = descr.Select(x => x.channel).ToArray();
                        arcStruct = arcStruct.Where(x => ords.Contains(x.ordinal)).ToArray();

                        // заполнение архива (от конца диапазона к началу)
                        while (s <= end)
                        {
                            // обновляем единицы измерения архивных параметров
                            EUs = descr.Select(x => x.eu).ToArray();
                            // Units and values are both sorted by channel and then ordinal with
                            // the same key, so each EUs entry stays aligned with its value column;
                            // reply order (ch2,ord1), (ch1,ord5), (ch1,ord2) becomes (1,2), (1,5),
                            // (2,1).
                            EUs = EUs.Select((x, ind) => new { Val = x, ord = ords[ind], ch = chans[ind] }).Where(x => ords.Contains(x.ord)).
                                OrderBy(x => x.ch).ThenBy(x => x.ord).Select(x => x.Val).ToArray();

                            // Each request asks for the record at the current end; ss receives
                            // that record's time and se the boundary to continue from.
                            string[] vs = spbus.readArchiveRecord(null, null, "", ad.Ordinal, end, out ss, out se);

                            if (vs != null)
                            {
                                vs = vs.Select((x, i) => new { Value = x, Ord = ords[i], chan = chans[i] }).
                                    Where(x => ords.Contains(x.Ord)).OrderBy(x => x.chan).ThenBy(x => x.Ord).
                                    Select(x => x.Value).ToArray();
                            }

                            if (end >= s)
                            {
                                ArchiveRecord ai;
                                // A null reply still yields a row stamped with end and no values.
                                if (vs != null)
                                    ai = new ArchiveRecord { timestamp = ss, values = vs };
                                else ai = new ArchiveRecord { timestamp = end, values = new object[] { } };
                                // Inserting at the front while end moves back leaves the readings
                                // in ascending time order.
                                readings.Insert(0, ai);
                            }

                            // Stops when the meter reports no earlier boundary or the boundary
                            // falls before start.
                            if (se == DateTime.MinValue || se < s)
                                break;
                            end = se;
                        }
                    }
                    else
                    {
                        while (s <= end)
                        {
                            bool readFlag;
                            DateTime lastTime;
                            // Each call returns the records between s and end, plus se, which
                            // becomes the next end.
                            Logika.Comms.Protocols.SPBus.ArchiveRecord[] q = spbus.readArchive(null, null, "", 0, ad.Ordinal, s, end, out readFlag, out lastTime, out se);

                            foreach (Logika.Comms.Protocols.SPBus.ArchiveRecord arch in q)
                            {
                                if (arch.time >= s && arch.time <= end)
                                {
                                    // Each row carries the value and its unit as two entries.
                                    readings.Add(new ArchiveRecord
                                    {
                                        timestamp = arch.time,
                                        values = new object[] {arch.value, arch.eu}
                                    });
                                }
                            }

                            // The loop ends once the returned boundary falls before s.
                            if (se < s)
                                break;
                            end = se;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors on this path do not propagate: the user sees a toast and the records
                    // collected so far are returned.
                    mainActivity?.ShowToast("ошибка: " + ex.Message, Android.Views.GravityFlags.Center, 0);
                }
            }

            return readings.ToArray();
        }

        /// <summary>
        /// читает порцию архива прибора M4 в заданном диапазоне времени
        /// </summary>
        /// <param name="ar">описатель архива</param>
        /// <param name="chNo">канал, по которому работаем</param>
        /// <param name="start">требуемое время начала чтения диапазона</param>
        /// <param name="end">требуемое время окончания чтения диапазона</param>
        /// <param name="next">время, начиная с которого лежат остальные подготовленные данные</param>
        /// <returns></returns>
        internal M4ArchiveRecord[] requestArchiveRecordsM4(ArchiveDef ar, int chNo, DateTime start, DateTime end, 
            out DateTime next)
        {
            // Maps the generic archive type to its M4 archive identifier; types with no mapping
            // throw before any bus traffic.
            M4ArchiveRecord[] ret;
            M4ArchiveId id;

            if (ar.ArchiveType == ArchiveType.Hour)
                id = M4ArchiveId.HourlyLogAccounting;
            else if (ar.ArchiveType == ArchiveType.Day)
                id = M4ArchiveId.DailyLogAccounting;
            else if (ar.ArchiveType == ArchiveType.Month)
                id = M4ArchiveId.MonthlyLogAccounting;
            else if (ar.ArchiveType == ArchiveType.Control)
                id = M4ArchiveId.SystemLogControl;
            else if (ar.ArchiveType == ArchiveType.ErrorsLog)
                id = M4ArchiveId.ErrorsLogServicing;
            else if (ar.ArchiveType == ArchiveType.ParamsLog)
                id = M4ArchiveId.ParametersChangesLog;
            else throw new Exception("unsupported archive type");

            lock (this)
            {
                // One M4 request for the channel; next receives the time from which the remaining
                // data lies, which readArchive uses to page and stops on when it is MinValue or
                // past end.
                m4bus.readArchiveM4(ar.Meter as Logika4M, 0xFF, 0x0, 0xffff, (byte)chNo, id,
                    start, end, 255, out ret, out next);
            }

            // для СПТ943 rev3 время записей интервальных архивов без даты
            // восстанавливаем по метке интервала с учетом расчетных суток и часа
            if (Meter == Meter.SPT943rev3 && ar.ArchiveType.IsIntervalArchive)
            {
                // For the meter matched by Meter.SPT943rev3, interval records without a date get
                // one from the interval mark. Hourly records take the mark as is, daily and
                // control records add rh hours, and monthly records add rd - 1 days and rh hours;
                // with rd = 15 and rh = 9, a monthly mark of the 1st at 00:00 becomes the 15th at
                // 09:00.
                foreach (var rec in ret)
                {
                    // некоторые записи без DateTime - для них восстанавливаем по IntervalMark
                    if (rec.dt == DateTime.MinValue)
                    {
                        if (ar.ArchiveType == ArchiveType.Hour)
                        {
                            rec.dt = rec.intervalMark;
                        }
                        else if (ar.ArchiveType == ArchiveType.Day || ar.ArchiveType == ArchiveType.Control)
                        {
                            rec.dt = rec.intervalMark.AddHours(rh);
                        }
                        else if (ar.ArchiveType == ArchiveType.Month)
                        {
                            rec.dt = rec.intervalMark.AddDays(-1 + rd).AddHours(rh);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Thin wrapper that runs a single SPBus read under the bus lock; values and units come
        /// back in request order.
        /// </summary>
        internal void ReadTags6(int[] channels, int[] ords, out string[] values, out string[] eus)
        {
            lock (this)
            {
                spbus.readTags(null, null, "", channels, ords, out values, out eus);
            }
        }

        /// <summary>
        /// Reads count consecutive indices of one parameter from startIndex under the bus lock,
        /// returning values and units in index order.
        /// </summary>
        internal void ReadIdxTags6(int channel, int ord, int startIndex, int count, out string[] values, out string[] eus)
        {
            lock (this)
            {
                spbus.readIndexTags(null, null, "", channel, ord, startIndex, count, out values, out eus);
            }
        }

        /// <summary>
        /// отображает значение тэга в соответствии с форматом отображения. если формат не задан, использует для форматированния
        /// соответствующие параметру методы
        /// </summary>
        /// <param name="tagName"></param>
        /// <param name="v"></param>
        /// <param name="displayFormat">формат отображения</param>
        /// <returns></returns>
        public static string getTagDisplayValue(string tagName, object v, string displayFormat)
        {
            // For the checksum tag, a 2-byte array is shown as 4 hex digits, any other array as 8
            // hex digits from its first 4 bytes, and an int or uint as 8 hex digits. Other cases
            // fall through to the general rules below.
            if (tagName == "КСБД")
            {
                // контрольная сумма БД
                if (v is byte[])
                {
                    byte[] b = (byte[])v;
                    if (b.Length == 2)
                        return BitConverter.ToUInt16(b, 0).ToString("X4");
                    else return BitConverter.ToUInt32(b, 0).ToString("X8");
                }
                else if (v is int || v is uint)
                {
                    return Convert.ToUInt32(v).ToString("X8");
                }
            }
            // int arrays are joined only for names ending in the two setpoint suffixes; for other
            // names the else chain skips the later branches, so they reach Convert.ToString.
            if (v is int[])
            {
                int[] a = (int[])v;
                // уставки энергоучета в спт941-носят имена ДС и НС - у них нулевая длина - и они не равны знаку решетки
                if (tagName.EndsWith("ДС") || tagName.EndsWith("НС"))
                {
                    // An empty setpoint array is shown as a dash.
                    if (a.Length == 0)
                        return "-";

                    return a.ArrayToString(",");
                }
            }
            else
            if (v is byte[])
            {
                return (v as byte[]).ArrayToString(",");
            }
            else
            if (!string.IsNullOrEmpty(displayFormat))
            {
                // Floating-point values use the invariant culture, so 3.14159 with format 0.00
                // gives 3.14 with a dot in any locale; the integer branches format with the
                // current culture.
                if (v is Single || v is Double)
                {
                    double dbl = Convert.ToDouble(v);
                    return dbl.ToString(displayFormat, NumberFormatInfo.InvariantInfo);
                }
                else if (v is sbyte || v is short || v is int || v is long)
                {
                    long i = Convert.ToInt64(v);
                    return i.ToString(displayFormat);
                }
                else if (v is byte || v is ushort || v is uint || v is ulong)
                {
                    ulong i = Convert.ToUInt64(v);
                    return i.ToString(displayFormat);
                }
            }
            // Also reached when no format is given and for non-numeric values; a null value
            // becomes an empty string.
            return Convert.ToString(v);
        }

        /// <summary>
        /// Builds a multi-line text report about the attached meter. Logika4 meters contribute
        /// caption, model, device info, serial number, ID and database checksum from ОБЩ tags;
        /// Logika6 meters contribute fixed indexed and plain parameters. Any exception replaces the
        /// whole text with its message, and with no meter the result is empty.
        /// </summary>
        public string GetCurrentDeviceInfo()
        {
            const int TXT_WIDTH = 50;
            string sw = new string('-', TXT_WIDTH);

            StringBuilder txt = new StringBuilder();
            // дополнительная информация об устройстве
            {
                Meter m = Meter;
                try
                {
                    if (m is Logika4)
                    {
                        Dictionary<string, DataTag> tags = new Dictionary<string, DataTag>();
                        string[] names = { "serial", "devInfo", "model" };

                        foreach (var name in names)
                        {
                            DataTagDef tg = m.Tags.Find("ОБЩ", name);
                            if (tg != null)
                                tags.Add(name, new DataTag(tg, 0));
                        }
                        // Reads with the cache allowed. RefreshTags swallows communication
                        // failures, so values it could not read show up as empty text, or as zero
                        // for the serial number.
                        Instance.RefreshTags(tags.Values.ToArray(), true);

                        string des = m.Caption;
                        if (tags.ContainsKey("model"))
                        {
                            des += " мод. " + Convert.ToString(tags["model"].Value);
                        }
                        txt.AppendLine(des);
                        if (tags.ContainsKey("devInfo"))
                        {
                            txt.AppendLine(Convert.ToString(tags["devInfo"].Value));
                        }

                        txt.AppendLine(sw);
                        if (tags.ContainsKey("serial"))
                        {
                            // D05 pads the serial number to five digits, so 123 becomes 00123.
                            txt.AppendFormat("Заводской номер: {0:D05}\r\n", Convert.ToInt32(tags["serial"].Value));
                        }
                        txt.AppendFormat("ИД: {0}\r\n", Instance.MeterID);

                        TagDef4M ksbd = (TagDef4M)m.Tags.Find("ОБЩ", "КСБД");
                        if (ksbd != null)
                        {
                            DataTag ksdt = new DataTag(ksbd, 0);
                            // The checksum is re-read with canUseCache false, so on a Logika4L
                            // meter its flash value is invalidated and fetched again.
                            Instance.RefreshTags(new DataTag[] { ksdt }, false);

                            UInt32 val;
                            int len;
                            if (ksdt.Value is byte[])
                            {
                                byte[] b = (byte[])ksdt.Value;
                                len = b.Length;
                                if (b.Length == 2)
                                    val = BitConverter.ToUInt16(b, 0);
                                else if (b.Length == 4)
                                    val = BitConverter.ToUInt32(b, 0);
                                else throw new Exception("тип контрольной суммы не поддерживается");
                            }
                            else if (ksdt.Value is int || ksdt.Value is uint)
                            {
                                val = Convert.ToUInt32(ksdt.Value);
                                len = 4;
                            }
                            else
                                throw new Exception("тип контрольной суммы не поддерживается");
                            // The digit count is twice the byte length: X4 for a 2-byte sum and X8
                            // for a 4-byte array or an integer.
                            txt.AppendFormat("Контрольная сумма БД: {0}\r\n", val.ToString("X" + (len * 2).ToString()));
                        }
                    }
                    else if (m is Logika6)
                    {
                        string[] vals, eus;
                        // These Logika6 reads go through the locked wrappers with no retry, so a
                        // communication error reaches the catch and replaces the report.
                        this.ReadIdxTags6(0, 99, 0, 2, out vals, out eus);
                        txt.AppendLine(vals[0] + "\r\nЗаводской номер: " + vals[1]);
                        txt.AppendLine(sw);
                        string[] vals2, eus2;
                        this.ReadTags6(new int[] { 0 }, new int[] { 8 }, out vals2, out eus2);
                        txt.AppendFormat("008(Устр): {0}\r\n", vals2[0]);
                        string[] vals3, eus3;
                        this.ReadIdxTags6(0, 54, 6, 1, out vals3, out eus3);
                        txt.AppendFormat("Контрольная сумма БД: {0}\r\n", vals3[0]);
                    }
                }
                catch (Exception ex)
                {
                    // The partial report is discarded so the user sees only the error text.
                    txt.Clear();
                    txt.Append(ex.Message);
                }
            }
            return txt.ToString();
        }
    }
}
