/*
 * Shows the records of a service archive (event or error log) as a flat expandable list in which
 * each record is a group row with no children. The constructor rejects any other archive type.
 * GetGroupView fills a reused row with the record's time and first value. For error logs, it also
 * adds a description chosen by meter type from the number in the event text.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Logika.Meters;

namespace Inspector
{
	internal class ServiceArchiveAdapter : ArchiveListAdapter
	{    
		public override int GroupCount 
		{   
			get
			{ return items.Count; }       
		}     
		public override bool HasStableIds    
		{        
			get { return true; }       
		}


		public ServiceArchiveAdapter (MyExpandableListView lv, Context context, Action<int> onOverscroll, ArchiveDef archive, ArchiveRecord[] items) 
			: base (lv, context, onOverscroll, archive, items)
		{
			// Only service archive types are accepted; any other throws with the type name as the
			// message.
			if (!archive.ArchiveType.IsServiceArchive)
				throw new ArgumentException (archive.ArchiveType.ToString ());
		}


		/// <summary>
		/// Collects the first run of digits and parses it, so "NS12 x3" gives 12. Text with no
		/// digits, or a number too large for int, gives -1.
		/// </summary>
		private int getNSno (string sNS)
		{
			string sNo = "";

			for (int i = 0; i < sNS.Length; ++i){
				if (Char.IsDigit(sNS[i])) {
					sNo += sNS[i];
				} else	if (sNo.Length > 0)
					break;
			}

			int No = -1;
			if (!Int32.TryParse (sNo, out No))
				No = -1;
			return No;
		}


		public override Android.Views.View GetGroupView (int groupPosition, bool isExpanded, Android.Views.View convertView, Android.Views.ViewGroup parent)
		{
			var view = convertView;

			// The row is inflated and its holder attached only once, so recycled rows skip the
			// view lookups.
			if (view == null) {
				var inflater = (LayoutInflater)this.Context.GetSystemService (Context.LayoutInflaterService);
				view = inflater.Inflate (Resource.Layout.arch_evt, null);
				view.Tag = new EvtViewHolder(view);
			}

			EvtViewHolder holder = (EvtViewHolder)view.Tag;

			var evt = items[groupPosition];
			holder.tvTime.Text = evt.timestamp.ToString("dd.MM.yyyy HH:mm:ss");
			string sEvent = System.Convert.ToString(evt.values[0]);
			holder.tvEvent.Text = sEvent;
			// Cleared first so a recycled row never keeps a previous record's description.
			holder.tvDesc.Text = "";

			if (archive.ArchiveType == ArchiveType.ErrorsLog) {
				int NSno = getNSno (sEvent);
				if (NSno >= 0) {
					// Logika4 looks the description up by number, Logika6 stores it in the
					// record's second value, and other meters show "?".
					if (this.archive.Meter is Logika4) {
						holder.tvDesc.Text = (this.archive.Meter as Logika4).GetNSDescription (NSno);
					} else if (this.archive.Meter is Logika6) {
						holder.tvDesc.Text = System.Convert.ToString (evt.values[1]);
					} else {
						holder.tvDesc.Text = "?";
					}
				}
			}

			return view;
		}

		public override Java.Lang.Object GetChild (int groupPosition, int childPosition)
		{ return null; }
		public override long GetChildId (int groupPosition, int childPosition)
		{ return 0; }
		/// <summary>
		/// With no children, rows never expand into sub-items.
		/// </summary>
		public override int GetChildrenCount (int groupPosition)
		{  return 0; }
		public override Android.Views.View GetChildView (int groupPosition, int childPosition, bool isLastChild, Android.Views.View convertView, Android.Views.ViewGroup parent)
		{ return null; }
		public override Java.Lang.Object GetGroup (int groupPosition)
		{ return null; }
		/// <summary>
		/// The id comes from the record's hash, which HasStableIds relies on.
		/// </summary>
		public override long GetGroupId (int groupPosition)
		{ return items[groupPosition].GetHashCode(); }
		public override bool IsChildSelectable (int groupPosition, int childPosition)
		{  return false; }

		internal class EvtViewHolder : Java.Lang.Object
		{
			internal TextView tvTime;
			internal TextView tvEvent;
			internal TextView tvDesc;

			internal EvtViewHolder (Android.Views.View v)
			{
				tvTime = v.FindViewById<TextView> (Resource.Id.tvTime);
				tvEvent = v.FindViewById<TextView> (Resource.Id.tvEvent);
				tvDesc = v.FindViewById<TextView> (Resource.Id.tvDesc);
			}
		}
	}
}
