/*
 * Shows NamedConnection records in a ListView using the btview row layout: the name on top and
 * "type: address[:port]" below. The list is the caller's own instance, and AddData, RemoveData and
 * EditData change it in place and refresh the view. Item ids are row positions.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace Inspector
{
    public class ConnectionAdapter : BaseAdapter<NamedConnection>
    {
        private Context ctx;
        private List<NamedConnection> namedConnections;

        public ConnectionAdapter(Context c, List<NamedConnection> conns)
        {
            ctx = c;
            // Stored by reference, so edits through this adapter change the caller's list.
            namedConnections = conns;
        }

        public override NamedConnection this[int position]
        {
            get
            {
                return namedConnections[position];
            }
        }

        public override int Count
        {
            get
            {
                return namedConnections.Count;
            }
        }
       
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View row = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.btview, parent, false);
            TextView nameView = row.FindViewById<TextView>(Resource.Id.Name_of_conection);
            TextView descriptionView = row.FindViewById<TextView>(Resource.Id.Description_of_conection);
            // The port suffix is left out for ports below 1: port 502 gives ":502", while port 0
            // gives an empty string and only the address is shown.
            string portStr = namedConnections[position].port < 1 ? "" : ":" + namedConnections[position].port.ToString();
            nameView.Text = namedConnections[position].name;
            descriptionView.Text = namedConnections[position].type + ": " + namedConnections[position].adr + portStr;
            return row;
        }

        public void AddData(NamedConnection c)
        {
            namedConnections.Add(c);
            NotifyDataSetChanged();
        }

        public void RemoveData(NamedConnection c)
        {
            // Remove uses List equality, so it drops the first matching entry and does nothing
            // when none matches.
            namedConnections.Remove(c);
            NotifyDataSetChanged();
        }

        public void EditData(int position, NamedConnection c)
        {
            // Replaces the entry in place; the position must lie within the list.
            namedConnections[position] = c;
            NotifyDataSetChanged();
        }
    }
}
