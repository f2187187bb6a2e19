/*
 * Shows Bluetooth devices in a ListView, one btview row per device with its name and address. It
 * works on the caller's list in place, so changes made through AddData, RemoveData and EditData
 * show up in the caller's list too, and each one refreshes the view. IsEnabled decides which rows
 * are clickable and GetView colors rows to match.
 */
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
        /// <summary>
        /// Same list instance the caller passed in; GetAllData returns it for duplicate checks.
        /// </summary>
        private List<BluetoothDevice> devices;
        private List<string> addresses;

        public BluetoothViewAdapter(Context c, List<BluetoothDevice> devices, List<string> savedAddresses)
        {
            ctx = c;
            this.devices = devices;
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

        /// <summary>
        /// Ids are positions, which the selector's click handler uses as indexes.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View row = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.btview, parent, false);
            TextView nameView = row.FindViewById<TextView>(Resource.Id.Name_of_conection);
            TextView descriptionView = row.FindViewById<TextView>(Resource.Id.Description_of_conection);
            nameView.Text = devices[position].Name;
            descriptionView.Text = devices[position].Address;
            // Enabled rows are white with black names; disabled ones are light grey with grey
            // names.
            if (IsEnabled(position))
            {
                row.SetBackgroundColor(Color.White);
                nameView.SetTextColor(Color.Black);
            }
            else
            {
                row.SetBackgroundColor(new Color(224, 224, 224));
                nameView.SetTextColor(Color.Gray);
            }
            return row;
        }

        /// <summary>
        /// Only classic (non-LE) devices whose major class is Uncategorized are selectable; a
        /// phone, for example, is listed but greyed and ListView sends no clicks for it. Any
        /// exception, such as a missing BluetoothClass, makes the row disabled.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            try
            {
                return devices[position].BluetoothClass.MajorDeviceClass == MajorDeviceClass.Uncategorized && devices[position].Type == BluetoothDeviceType.Classic;
            }
            catch
            {
                return false;
            }
        }


        public void AddData(BluetoothDevice c)
        {
            devices.Add(c);
            // NotifyDataSetChanged makes the bound ListView redraw with the changed list.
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
