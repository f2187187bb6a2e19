/*
 * Creates or edits a TCP or UDP connection setting and returns it to the calling activity as JSON.
 * An "index" extra other than -1 selects edit mode, and the form is then filled from the "data"
 * JSON. The confirm button checks the name, address and port in that order and stops at the first
 * failure. A valid form finishes with Ok and the extras "new_settings", "SaveNetwork" and, when
 * editing, "index".
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using System;
using System.Linq;
using System.Collections.Generic;
using Android.Content;
using System.Json;
using Android.Views;
using Android.Text;

namespace Inspector
{
    [Activity(
          Label = "Настройка подключения",
          ParentActivity = typeof(ConnectionSelectorActivity),
          ScreenOrientation = ScreenOrientation.Portrait,
          LaunchMode = Android.Content.PM.LaunchMode.SingleTop)
          ]
    public class ConnectionEditorActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // -1 means a new connection; any other value is echoed back so the caller can replace
            // that entry.
            int ind = Intent.GetIntExtra("index", -1); // Индекс в массиве, если будет происходить редактирование
            bool toEdit = !(ind == -1);

            SetContentView(Resource.Layout.activity_connection_edit);

            Spinner SpinType = FindViewById<Spinner>(Resource.Id.SpinnerType);
            // Only TCP and UDP are offered, and the spinner position indexes this array when the
            // result is built.
            string[] ConnectionTypes = new string[] { MainActivity.ConnectionNames[ConnectionType.TcpConnection],
                                                MainActivity.ConnectionNames[ConnectionType.UdpConnection] };

            var adapter = new ArrayAdapter<string>(this, Resource.Layout.support_simple_spinner_dropdown_item, ConnectionTypes);
            SpinType.Adapter = adapter;

            EditText NameText = FindViewById<EditText>(Resource.Id.EditTextName);
            EditText AdrText = FindViewById<EditText>(Resource.Id.EditTextIP);
            EditText PortText = FindViewById<EditText>(Resource.Id.EditTextPort);
            CheckBox SaveCheckBox = FindViewById<CheckBox>(Resource.Id.CheckBoxSaveNetwork);
            CheckBox SlowChannelCheckBox = FindViewById<CheckBox>(Resource.Id.CheckBoxTimeOut);

            // The name field is shown only while saving is checked; unchecking also clears it, so
            // an unsaved connection returns an empty name.
            NameText.Visibility = SaveCheckBox.Checked ? ViewStates.Visible : ViewStates.Gone;
            SaveCheckBox.Click += delegate {
                if (SaveCheckBox.Checked)
                {
                    NameText.Visibility = ViewStates.Visible;
                }
                else
                {
                    NameText.Visibility = ViewStates.Gone;
                    NameText.Text = "";
                }
            };

            // Numeric input restricts the port field to digits, which Convert.ToInt32 later
            // parses.
            PortText.InputType = Android.Text.InputTypes.ClassNumber;

            Button ConfirmButton = FindViewById<Button>(Resource.Id.Button_ok);

            bool ipSectVisibility = ConnectionTypes[SpinType.SelectedItemPosition] == MainActivity.ConnectionNames[ConnectionType.TcpConnection] ||
                                    ConnectionTypes[SpinType.SelectedItemPosition] == MainActivity.ConnectionNames[ConnectionType.UdpConnection];

            // Names already in use; in edit mode the connection's own name is removed so keeping
            // it unchanged passes the duplicate check.
            List<String> connectionNamesForCheck = MainActivity.GetAllConnectionNames(this);
            if (toEdit)
            {
                string data = Intent.GetStringExtra("data");
                // The JSON is expected to hold name, type, adr, port and timeout keys.
                var info = JsonValue.Parse(data);
                connectionNamesForCheck = connectionNamesForCheck.Where(x => x != (string)info["name"]).ToList();
                SpinType.SetSelection(ConnectionTypes.ToList().IndexOf((string)info["type"]));
                NameText.Text = (string)info["name"];
                AdrText.Text = (string)info["adr"];
                PortText.Text = (string)info["port"];
                // An edited connection is always saved, so the checkbox is checked and hidden.
                SaveCheckBox.Checked = true;
                SaveCheckBox.Visibility = ViewStates.Gone;
                NameText.Visibility = ViewStates.Visible;
                // Timeouts above 5000 mark the slow channel, matching the 10000 or 3000 written on
                // confirm: 10000 checks the box and 3000 leaves it clear.
                SlowChannelCheckBox.Checked = (int)info["timeout"] > 5000;
            }
            else
            {
                PortText.Text = "";
            }

            ConfirmButton.Click += (object sender, System.EventArgs e) =>
            {
                bool Success = true;

                // Spaces are stripped before the empty test, so "   " counts as empty; the name is
                // checked only when saving.
                if (NameText.Text.Replace(" ", "") == string.Empty && SaveCheckBox.Checked)
                {
                    NameText.Error = "Поле не может быть пустым!";
                    return;
                }
                else
                {
                    NameText.Error = null;
                    // An exact, case-sensitive match against the other names; "Plant" and "plant"
                    // are treated as different.
                    if (connectionNamesForCheck.Contains(NameText.Text) && SaveCheckBox.Checked)
                    {
                        NameText.Error = "Введённое название подключения занято!";
                        return;
                    }
                    else
                    {
                        NameText.Error = null;
                    }
                }

                // Address validation comes after the name checks, and each passing check clears
                // the error it may have set earlier.
                if (!validateAdr(AdrText.Text))
                {
                    AdrText.Error = "Проверьте введённый IP адрес";
                    return;
                }
                else 
                {
                    AdrText.Error = null; 
                }

                if (PortText.Text == string.Empty)
                {
                    PortText.Error = "Поле не может быть пустым!";
                    return;
                }
                else
                {
                    PortText.Error = null;
                }

                if (!Success) return;

                NamedConnection connectionData = new NamedConnection()
                {
                    type = ConnectionTypes[SpinType.SelectedItemPosition],
                    name = NameText.Text,
                    adr = AdrText.Text.Replace(" ", ""),
                    port = Convert.ToInt32(PortText.Text),
                    timeout = SlowChannelCheckBox.Checked ? 10000 : 3000
                };

                string returnData = connectionData.SerializeJson();

                Intent returnIntent = new Intent();
                // The index is added only when editing; its absence tells the caller this is a new
                // entry.
                if (toEdit) returnIntent.PutExtra("index", ind);
                returnIntent.PutExtra("SaveNetwork", SaveCheckBox.Checked);
                returnIntent.PutExtra("new_settings", returnData);
                SetResult(Android.App.Result.Ok, returnIntent);
                Finish();
            };
        }


        private bool validateAdr(string adr)
        {
            return Uri.CheckHostName(adr) != UriHostNameType.Unknown;
        }
    }
}
