/*
 * Shows meter tags in an expandable list. A `DataTag6Container` group expands into its child tags,
 * and other tags report no children. Group and child rows both go through `inflateRow`, which
 * fills a `TagViewHolder` and uses `getTagFormattedStrings` to build HTML value and unit texts,
 * greying out missing or doubtful values. Ids come from tag hash codes, and `GetItem` maps a list
 * position back to its tag.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Logika.Meters;
using Java.Util;
using Android.Support.V4.Content;
using Android.Support.V7.Content.Res;
using Logika.Comms.Protocols.SPBus;

namespace Inspector
{
	class VTagTreeAdapter : BaseExpandableListAdapter
	{
		public readonly Tag[] Tags;
		/// <summary>
		/// Shown in place of a value that formats to an empty string. `IntervalArchiveAdapter` uses
		/// it too.
		/// </summary>
		public const string TAG_NULL_DISPLAY_STR = "#н/д";
		/// <summary>
		/// Text wrapped in `NODATA_OPEN` and `NODATA_CLOSE` is rendered grey by `Html.FromHtml`.
		/// </summary>
		public const string NODATA_OPEN = "<font color='#A0A0A0'>";
		public const string NODATA_CLOSE = "</font>";
		Context context;

		internal class TagViewHolder : Java.Lang.Object
		{
			internal ImageView ivExpand;
			internal TextView tvName;
			internal TextView tvDesc;
			internal TextView tvValue;
			internal TextView tvEU;

			/// <summary>
			/// Set to the bound `DataTag`, and to null for container rows.
			/// </summary>
			internal Logika.Meters.DataTag vtag;

			internal TagViewHolder(View v)
			{
				tvName = v.FindViewById<TextView>(Resource.Id.tvName);
				tvDesc = v.FindViewById<TextView>(Resource.Id.tvDesc);
				tvValue = v.FindViewById<TextView>(Resource.Id.tvValue);
				tvEU = v.FindViewById<TextView>(Resource.Id.tvEU);
				ivExpand = v.FindViewById<ImageView>(Resource.Id.ivExpand);
			}
		}

		public override int GroupCount => Tags.Length;
		public override bool HasStableIds => true;
		public VTagTreeAdapter(Context context, Tag[] tags)
			: base()
		{
			this.context = context;
			this.Tags = tags;
		}

		/// <summary>
		/// Applies three checks in order. A timestamp of `DateTime.MinValue` shows a grey middle
		/// dot with no unit. An empty display string shows the grey placeholder and a grey unit. A
		/// `DataTagDef6` value ending in "?" is greyed together with its unit.
		/// </summary>
		public static void getTagFormattedStrings(DataTag t, out ISpanned htmlValue, out ISpanned htmlEU)
		{
			string valStr = InspectorApp.getTagDisplayValue(t.Name, t.Value, t.DisplayFormat);
			string eu = t.EU ?? "";
			if (t.TimeStamp == DateTime.MinValue)
			{
				valStr = $"{NODATA_OPEN}·{NODATA_CLOSE}";
				eu = "";
			}

			if (valStr == string.Empty) // не должно произойти, если в Logika6 правильно заполнены форматы отображения в технологических тегах
			{
				valStr = NODATA_OPEN + TAG_NULL_DISPLAY_STR + NODATA_CLOSE;
				eu = NODATA_OPEN + eu + NODATA_CLOSE;
			}

			if (t.def is DataTagDef6 && valStr.EndsWith("?"))
			{
				valStr = NODATA_OPEN + valStr + NODATA_CLOSE;
				eu = NODATA_OPEN + eu + NODATA_CLOSE;
			}

			htmlValue = Android.Text.Html.FromHtml(valStr);
			htmlEU = Android.Text.Html.FromHtml(eu);
		}

		public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
		{
			return null;
		}

		public override long GetChildId(int groupPosition, int childPosition)
		{
			// Child ids are the child tags' hash codes. Other tags return 0, since they report no
			// children.
			DataTag6Container p = Tags[groupPosition] as DataTag6Container;
			if (p != null)
				return p.tags[childPosition].GetHashCode();
			return 0;
		}

		public override int GetChildrenCount(int groupPosition)
		{
			DataTag6Container p = Tags[groupPosition] as DataTag6Container;
			if (p != null)
				return p.tags.Length;
			return 0;
		}

		public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent)
		{
			View v = convertView;
			// Assumes the group is a container; the list asks for child views only below
			// `GetChildrenCount`, which is zero for other tags.
			DataTag6Container p = Tags[groupPosition] as DataTag6Container;
			v = inflateRow(v, p.tags[childPosition]);
			// The light yellow background marks child rows.
			v.SetBackgroundColor(Color.LightYellow);
			return v;
		}

		public override Java.Lang.Object GetGroup(int groupPosition)
		{
			return null;
		}

		public override long GetGroupId(int groupPosition)
		{
			return Tags[groupPosition].GetHashCode();
		}

		/// <summary>
		/// Binds one tag to a row, inflating it only when no view is recycled. A non-null
		/// `showExpand` shows the expand state icon, an `Oper` `DataTag` gets a cog, and any other
		/// tag hides the icon.
		/// </summary>
		View inflateRow(View v, Tag t, bool? showExpand = null)
		{
			TagViewHolder vh;
			if (v == null)
			{
				LayoutInflater vi = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
				v = vi.Inflate(Resource.Layout.row_tag, null);
				v.Tag = new TagViewHolder(v);
			}

			vh = (TagViewHolder)v.Tag;

			if (showExpand.HasValue)
			{
				vh.ivExpand.Visibility = ViewStates.Visible;
				// `true` (expanded) uses `application_double`, and `false` uses
				// `application_logout`.
				int rId = showExpand == true ? Resource.Drawable.application_double : Resource.Drawable.application_logout;
				Drawable icon = AppCompatResources.GetDrawable(context, rId);
				vh.ivExpand.SetImageDrawable(icon);
			}
			else if (t is DataTag && ((DataTag)t).Oper)
			{
				vh.ivExpand.Visibility = ViewStates.Visible;
				Drawable icon = AppCompatResources.GetDrawable(context, Resource.Drawable.cog);
				vh.ivExpand.SetImageDrawable(icon);
			}
			else
				vh.ivExpand.Visibility = ViewStates.Invisible;

			string tName = string.IsNullOrEmpty(t.Name) ? "" : t.Name + " : ";
			// Prefixes "Name : " when a name exists and lowers the description's first character,
			// or the whole description if it has one character. For example, "AB" and "Flow" give
			// "AB : flow".
			string tDesc = tName + (t.Description.Length > 1 ? t.Description[0].ToString().ToLower() + t.Description.Substring(1) : t.Description.ToLower());

			// Container rows show the address and the composed description, and clear the value
			// and unit.
			if (t is DataTag6Container) // контейнер
			{
				vh.tvName.Text = t.Address;
				vh.tvDesc.Text = tDesc;
				vh.tvValue.Text = "";
				vh.tvEU.Text = "";
				vh.vtag = null;
			}
			else if (t is DataTag)
			{
				vh.vtag = t as DataTag;
				// `TagDef4` tags show the raw name and description, while `DataTagDef6` tags show
				// the address and the composed description.
				if (t.def is TagDef4)
				{
					vh.tvName.Text = t.Name;
					vh.tvDesc.Text = t.Description;
				}
				else if (t.def is DataTagDef6)
				{
					vh.tvName.Text = (t.def as DataTagDef6).Address;
					vh.tvDesc.Text = tDesc;
				}

				getTagFormattedStrings(t as DataTag, out ISpanned valStr, out ISpanned eu);
				vh.tvValue.TextFormatted = valStr;
				vh.tvEU.TextFormatted = eu;
			}
			return v;
		}

		public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
		{
			View v = convertView;
			Logika.Meters.Tag t = Tags[groupPosition];

			// Only containers pass an expand state, which makes `inflateRow` show the expand icon.
			bool? stateExp = t is DataTag6Container ? (bool?)isExpanded : null;

			return inflateRow(v, t, stateExp);
		}

		public override bool IsChildSelectable(int groupPosition, int childPosition) => true;

		/// <summary>
		/// A negative `childIndex` or a `DataTag` group returns the group itself. A container
		/// returns its child at `childIndex`, and anything else returns null.
		/// </summary>
		internal Tag GetItem(int groupIndex, int childIndex)
		{
			Tag group = Tags[groupIndex];
			if (group is DataTag || childIndex < 0)
				return group;
			if (group is DataTag6Container)
				return ((DataTag6Container)group).tags[childIndex];
			return null;
		}
	}
}
