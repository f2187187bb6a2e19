using Android.Bluetooth;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;

namespace Inspector
{
    public class BluetoothViewAdapter : BaseAdapter<BluetoothDevice>
    {
        private Context ctx;
        private List<BluetoothDevice> devices;
        private List<string> addresses;

        public BluetoothViewAdapter(Context c, List<BluetoothDevice> conns, List<string> savedAddresses)
        {
            ctx = c;
            devices = conns;
            addresses = savedAddresses;
        }

        public override BluetoothDevice this[int position]
        {
            get
            {
                return devices[position];
            }
        }

        public override int Count
        {
            get
            {
                return devices.Count;
            }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View row = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.btview, parent, false);
            TextView txtView = row.FindViewById<TextView>(Resource.Id.Name_of_conection);
            TextView txtView2 = row.FindViewById<TextView>(Resource.Id.Description_of_conection);
            txtView.Text = devices[position].Name;
            txtView2.Text = devices[position].Address;
            if (IsEnabled(position))
            {
                row.SetBackgroundColor(new Android.Graphics.Color(255, 255, 255));
                txtView.SetTextColor(new Android.Graphics.Color(0, 0, 0));
            }
            else
            {
                row.SetBackgroundColor(new Android.Graphics.Color(224, 224, 224));
                txtView.SetTextColor(new Android.Graphics.Color(128, 128, 128));
            }
            return row;
        }

        public override bool IsEnabled(int position)
        {
            try
            {
                return (int)devices[position].BluetoothClass.MajorDeviceClass == 7936 && devices[position].Type == BluetoothDeviceType.Classic;
            }
            catch
            {
                return false;
            }
        }


        public void AddData(BluetoothDevice c)
        {
            devices.Add(c);
            NotifyDataSetChanged();
        }

        public void AddData(BluetoothDevice c, bool enabled)
        {
            devices.Add(c);
            NotifyDataSetChanged();
        }

        public void RemoveData(BluetoothDevice c)
        {
            devices.Remove(c);
            NotifyDataSetChanged();
        }

        public void EditData(int position, BluetoothDevice c)
        {
            devices[position] = c;
            NotifyDataSetChanged();
        }

        public List<BluetoothDevice> GetAllData()
        {
            return devices;
        }
    }
}
