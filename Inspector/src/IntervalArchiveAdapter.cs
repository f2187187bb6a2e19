/*
 * Shows a meter's interval archive (hour, day, month or control) in an expandable list. Each
 * record is a group row with a date label and a short summary, and its children are the record's
 * values, each shown with its field definition and unit. The constructor builds `fields` so that
 * `fields`, each record's `values` and `EUs` share one index. For `Logika4` meters `fields` comes
 * straight from the meter's archive fields; otherwise it is rebuilt from the application's archive
 * structure, with null placeholders kept in place. The row button on month and day rows opens the
 * day or hour archive covering that record's period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Logika.Meters;
using Logika.Comms.Protocols.SPBus;
using System.Globalization;

namespace Inspector
{
	class IntervalArchiveAdapter : ArchiveListAdapter
	{
		/// <summary>
		/// Supplies only the starting group id. Ids then run consecutively from it, so they stay
		/// unique within the adapter, as `HasStableIds` requires.
		/// </summary>
		Random rnd = new Random();
		/// <summary>
		/// Holds field definitions by value index. In the rebuilt layout, entries are null where no
		/// definition matched.
		/// </summary>
		Logika.Meters.ArchiveFieldDef[] fields;
		/// <summary>
		/// Holds unit strings by value index. In the rebuilt layout, its length sets how many
		/// fields are built.
		/// </summary>
		string[] EUs;
		ChanneledArchivesFragment owner;

		public IntervalArchiveAdapter(ChanneledArchivesFragment owner, MyExpandableListView listView, Context context,
			Action<int> onOverscroll, ArchiveDef archive, ArchiveRecord[] rootItems, string[] EUs)
			: base(listView, context, onOverscroll, archive, rootItems)
		{
			this.owner = owner;
			this.EUs = EUs;
			// Any archive type that is not an interval archive throws, with the type name as the
			// message.
			if (!archive.ArchiveType.IsIntervalArchive) throw new ArgumentException(archive.ArchiveType.ToString());

			long id = rnd.Next();
			for (int i = 0; i < items.Count; i++)
				items[i].id = id++;

			if (archive.Meter is Logika4)
			{
				fields = archive.Meter.ArchiveFields.Where(x => x.ArchiveType == archive.ArchiveType).ToArray();
			}
			else
			{
				// по каждому элементу прочтённой архивной записи надо в соответствующий ArchiveFields элемент
				var arc = InspectorApp.Instance.arcStruct;
				// An absent or empty archive structure returns here and leaves `fields` null.
				if (arc == null || arc.Count() == 0)
					return;

				// Sorting by ordinal and then by channel gives the order assumed for `EUs` and
				// record values, so `allData[i]` describes value `i`.
				ArchiveDescriptorElement[] allData = arc.OrderBy(x => x.ordinal).ThenBy(x => x.channel).ToArray();
				var archiveFields = archive.Meter.ArchiveFields.Where(x => x.ArchiveType == archive.ArchiveType).ToArray();
				// вот их порядок (по ordinal) не всегда совпадает с байтовым смешением конкретного поля
				// поэтому для каждой единицы из структуры архива надо определить, где её данные в этом видиоком архиве

				var fields6 = new List<ArchiveFieldDef6>();
				// If `allData` or a match runs short of `EUs`, the lookups below throw and the
				// catch stores null, so the array length still equals `EUs.Length`.
				for (int i = 0; i < EUs.Length; i++)
				{
					try
					{
						// `First` throws when no archive field has this ordinal, which sends this
						// index to the null placeholder.
						ArchiveFieldDef field = archiveFields.First(x => x.Ordinal == allData[i].ordinal);
						string name = allData[i].name;
						// Strips the suffixes "(м)", "(д)", "(с)" and "(ч)".
						name = name.Replace("(м)", "").Replace("(д)", "").Replace("(с)", "").Replace("(ч)", "");
						// If the name ends in a digit and 'т' or 'п' stands second or third from
						// the end, a space is inserted before every occurrence of that letter. For
						// example, "Xт1" becomes "X т1".
						if (name.Length > 2 && char.IsDigit(name.Last()))
							if (name[name.Length - 2] == 'т')
								name = name.Replace("т", " т");
							else if (name[name.Length - 2] == 'п')
								name = name.Replace("п", " п");
							else if (name[name.Length - 3] == 'т')
								name = name.Replace("т", " т");
							else if (name[name.Length - 3] == 'п')
								name = name.Replace("п", " п");
						// Keeps the matched field's channel, type, description, variable and
						// formats, but takes the name and ordinal from the archive structure.
						ArchiveFieldDef6 field6 = new ArchiveFieldDef6(field.ChannelDef, field.ArchiveType,
							name,
							field.Description, allData[i].ordinal, field.StdVar, field.ElementType, field.DbType, field.DisplayFormat);
						fields6.Add(field6);
					}
					catch
					{
						// поле без описания остаётся на своём месте, чтобы поля совпадали со значениями и единицами
						fields6.Add(null);
					}
				}

				this.fields = fields6.ToArray();
			}
		}

		public override int GroupCount => items.Count;
		public override bool HasStableIds => true;
		public override Java.Lang.Object GetChild(int groupPosition, int childPosition) => null;
		public override long GetChildId(int groupPosition, int childPosition) => -1;
		public override int GetChildrenCount(int groupPosition)
		{
			ArchiveRecord r = this.items[groupPosition];
			// A record without values has no child rows.
			return r.values?.Length ?? 0;
		}
		public override Java.Lang.Object GetGroup(int groupPosition) => null;
		public override long GetGroupId(int groupPosition) => items[groupPosition].id;

		internal class ArViewHolder : Java.Lang.Object
		{
			internal TextView tvName;
			internal TextView tvTime;
			internal TextView tvRecData;

			internal ArViewHolder(View v)
			{
				tvName = v.FindViewById<TextView>(Resource.Id.tvName);
				tvTime = v.FindViewById<TextView>(Resource.Id.tvTime);
				tvRecData = v.FindViewById<TextView>(Resource.Id.tvRecData);
			}
		}

		/// <summary>
		/// Drops a trailing parenthesised part unless '(' is the first character. For example,
		/// "Ab(x)" gives "Ab", while "(x)" stays unchanged.
		/// </summary>
		string trimIntervalName(string n)
		{
			int idx = n.IndexOf('(');
			if (idx > 0 && n.EndsWith(")"))
				return n.Substring(0, idx);
			return n;
		}

		/// <summary>
		/// Builds the group summary from the fields whose names start with "СП", "Tи" or "НС". Any
		/// tag whose lookup or formatting fails is left out by the empty catch. A record without
		/// values gives "", and a value count that differs from `fields` throws.
		/// </summary>
		string getRecText(ArchiveRecord r)
		{
			if (r.values == null || r.values.Length == 0)
				return "";

			if (r.values.Length != fields.Length)
				throw new Exception("некорректное число полей архивной записи");

			string[] importantTags = new string[] { "СП", "Tи", "НС" };
			string res = "";
			for (int i = 0; i < importantTags.Length; i++)
			{
				try
				{
					string tName = importantTags[i];
					// Having no match or more than one match ends in an exception that the catch
					// swallows, so that tag is skipped.
					ArchiveFieldDef f = fields.SingleOrDefault(x => x.Name.StartsWith(tName));
					int idx = Array.IndexOf(fields, f);
					string val = InspectorApp.getTagDisplayValue(tName, r.values[idx], f.DisplayFormat);
					res += trimIntervalName(f.Name) + "=" + val + " ";
				}
				catch { }
			}
			return res;
		}

		/// <summary>
		/// Builds the summary for `Logika6` meters from the first field whose name starts with
		/// "tи". Spaces are removed from the name and the unit at the same index is appended. A
		/// record without values shows "-".
		/// </summary>
		string getRecText6(ArchiveRecord r)
		{
			if (r.values == null || r.values.Length == 0)
				return "-";

			string[] importantTags = new string[] { "tи" };
			string res = "";
			for (int i = 0; i < importantTags.Length; i++)
			{
				try
				{
					string tName = importantTags[i];
					// Null placeholders are skipped here.
					ArchiveFieldDef f = fields.First(x => x != null && x.Name.StartsWith(tName));
					int idx = Array.IndexOf(fields, f);
					string val = InspectorApp.getTagDisplayValue(tName, r.values[idx], f.DisplayFormat);
					res += trimIntervalName(f.Name).Replace(" ", "") + "=" + val + " " + EUs[idx];
				}
				catch { }
			}
			return res;
		}

		public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
		{
			View v = convertView;
			ArViewHolder vh;
			if (v == null)
			{
				LayoutInflater vi = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);
				v = vi.Inflate(Resource.Layout.row_archive, null);
				Button btnMore = v.FindViewById<Button>(Resource.Id.btnRowMore);
				// Hour and control rows hide the button because `rowButton_Click` has no
				// underlying archive for them.
				if (archive.ArchiveType == ArchiveType.Hour || archive.ArchiveType == ArchiveType.Control)
					btnMore.Visibility = ViewStates.Invisible;

				// The handler is attached once per inflated view. The row is found from the
				// button's parent at click time, so recycled views need no rebinding.
				btnMore.Click += rowButton_Click;
				v.Tag = new ArViewHolder(v);
			}

			vh = (ArViewHolder)v.Tag;

			ArchiveRecord r = items[groupPosition];
			// Index 0 is empty so that `DateTime.Month` (1–12) indexes the array directly.
			string[] months = new string[] { "", "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

			if (archive.ArchiveType == ArchiveType.Month)
			{
				// A timestamp on day 15 or later names its own month; earlier days name the
				// previous month. For example, 1 March gives February, formatted with Russian
				// culture.
				int upShift = r.timestamp.Day >= 15 ? 0 : -1;
				vh.tvName.Text = r.timestamp.AddMonths(upShift).ToString("yyyy MMMM", CultureInfo.GetCultureInfo("ru"));
			}
			else if (archive.ArchiveType == ArchiveType.Day || archive.ArchiveType == ArchiveType.Control)
			{
				DateTime date;
				// A timestamp before noon is labelled with the previous day. For example, 10:00 on
				// 5 June shows "4 июня".
				if (r.timestamp.Hour < 12)
					date = r.timestamp.AddDays(-1);
				else
					date = r.timestamp;
				vh.tvName.Text = string.Format("{0} {1}", date.Day, months[date.Month]);
			}
			else if (archive.ArchiveType == ArchiveType.Hour)
			{
				// Labels the hour before the timestamp. For example, 00:00 on 5 June shows "4 июня
				// 23ч".
				DateTime dt = r.timestamp.AddHours(-1);
				vh.tvName.Text = string.Format("{0} {1} {2:D2}ч", dt.Day, months[dt.Month], dt.Hour);
			}

			if (r.values != null && r.values.Length > 0)
				vh.tvTime.Text = r.timestamp.ToString("dd.MM.yyyy HH:00");
			else
				vh.tvTime.Text = "";
			// The summary style is chosen by the application's current meter, not by
			// `archive.Meter`.
			if (InspectorApp.Instance.Meter is Logika6)
				vh.tvRecData.Text = getRecText6(r);
			else
				vh.tvRecData.Text = getRecText(r);

			return v;
		}

		/// <summary>
		/// An empty display value becomes the grey "no data" placeholder, and its unit is greyed as
		/// well. Both texts are then parsed as HTML.
		/// </summary>
		public static void getFieldFormattedStrings(string name, object oValue, string displayFormat, string eu, out Android.Text.ISpanned htmlValue, out Android.Text.ISpanned htmlEU)
		{
			string valStr = InspectorApp.getTagDisplayValue(name, oValue, displayFormat);
			eu = (eu ?? "");
			if (valStr == string.Empty)
			{
				valStr = VTagTreeAdapter.NODATA_OPEN + VTagTreeAdapter.TAG_NULL_DISPLAY_STR + VTagTreeAdapter.NODATA_CLOSE;
				eu = VTagTreeAdapter.NODATA_OPEN + eu + VTagTreeAdapter.NODATA_CLOSE;
			}

			htmlValue = Android.Text.Html.FromHtml(valStr);
			htmlEU = Android.Text.Html.FromHtml(eu);
		}

		public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent)
		{
			View view = convertView;
			VTagTreeAdapter.TagViewHolder vh;
			if (view == null)
			{
				LayoutInflater inflater = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);
				view = inflater.Inflate(Resource.Layout.row_tag, null);
				view.Tag = vh = new VTagTreeAdapter.TagViewHolder(view);
				vh.ivExpand.Visibility = ViewStates.Invisible;
				vh.ivExpand.LayoutParameters.Width = 0;
			}

			// Children beyond `fields`, or those with a null placeholder, return the row without
			// binding new text.
			if (childPosition >= fields.Length || fields[childPosition] == null)
				return view;

			vh = (VTagTreeAdapter.TagViewHolder)view.Tag;
			ArchiveRecord r = items[groupPosition];
			ArchiveFieldDef f = fields[childPosition];

			// Reads value, definition and unit at the same index.
			getFieldFormattedStrings(f.Name, r.values[childPosition], f.DisplayFormat, EUs[childPosition], out var htmlValue, out var htmlEU);
			vh.tvName.Text = f.Name;
			vh.tvValue.TextFormatted = htmlValue;
			vh.tvEU.TextFormatted = htmlEU;
			vh.tvDesc.Text = f.Description;

			return view;
		}

		void rowButton_Click(object sender, EventArgs e)
		{
			Button button = sender as Button;
			View view = (View)button.Parent;
			ExpandableListView expListView = (ExpandableListView)view.Parent;
			// Turns the flat position into a packed position whose upper 32 bits hold the group
			// index.
			int flatPos = expListView.GetPositionForView(view);
			long pos = expListView.GetExpandableListPosition(flatPos);
			int groupPosition = (int)(pos >> 32);
			ArchiveRecord r = items[groupPosition];
			ArchiveType underlyingArchive;
			DateTime from, till = r.timestamp;
			if (archive.ArchiveType == ArchiveType.Month)
			{
				underlyingArchive = ArchiveType.Day;
				// Covers the month ending at the record. For example, a record at 1 March 00:00
				// gives day records from 2 February 00:00.
				from = till.AddMonths(-1).AddDays(1);
			}
			else if (archive.ArchiveType == ArchiveType.Day)
			{
				underlyingArchive = ArchiveType.Hour;
				// For example, a record at 5 June 10:00 gives hour records from 4 June 11:00.
				from = till.AddDays(-1).AddHours(1);
			}
			else
				return;

			// `Single` throws unless the meter has exactly one archive of the underlying type.
			ArchiveDef ad = archive.Meter.Archives.Single(x => x.ArchiveType == underlyingArchive);
			owner.mainActivity.GotoSubArchive(ad, from, till);
		}

		public override bool IsChildSelectable(int groupPosition, int childPosition) => true;
	}
}
