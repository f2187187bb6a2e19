/*
 * Shows one archive type as a tabbed pager with one page per meter channel, reads each page's
 * records in the background and builds an expandable list for them. Selecting a page starts a task
 * that waits until the pager has created the page layout (initDoneEvt) and a sample row has been
 * measured (rowHeightKnown). The task then reads the range st..en, which by default spans as many
 * intervals as fit on screen. Pulling a list past its top goes through the adapter's overscroll
 * callback to onOverscroll, which reads the preceding range, moves st back and updates the title.
 * The meter type, archive, channel prefix and range are saved to the instance state bundle and
 * restored from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Fragment = Android.Support.V4.App.Fragment;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Logika.Meters;
using Android.Graphics;


namespace Inspector {
	public class ChanneledArchivesFragment : Fragment 
	{
		internal ArchiveDef ar { get; private set; }
		Meter meter { get { return ar.Meter; } }
		/// <summary>
		/// Range shared by all pages. DateTime.MinValue means not chosen yet, and readArchives then
		/// derives the range from the meter's current time; onOverscroll moves st back.
		/// </summary>
		DateTime st, en;
		/// <summary>
		/// Pixel height of one grid row, written by MyLayoutListener before rowHeightKnown is set;
		/// readers wait on that event before dividing by it.
		/// </summary>
		internal int rowHeight;
		public readonly ManualResetEvent rowHeightKnown = new ManualResetEvent(false);
		const int LOOK_BACK_EVENT_DAYS = 90;
		internal List<ChView> channelViews = new List<ChView>();
		int ActivePage = -1;
		/// <summary>
		/// Number of rows that fit on a page, computed in readArchives and used as the number of
		/// intervals per read.
		/// </summary>
		int visibleRowsCount;
		internal MainActivity mainActivity;

		/// <summary>
		/// Per-page state: the channel, the container layout made by the pager, the view currently
		/// inside it and the list adapter. initDoneEvt is set once the pager has created the page.
		/// readDone stays false until a read succeeds, so a failed page is read again the next time
		/// it is selected.
		/// </summary>
		public class ChView
		{
			public Channel channel;
			public RelativeLayout layout;
			public View view;
			public BaseExpandableListAdapter adapter;
			public readonly ManualResetEvent initDoneEvt = new ManualResetEvent(false);
			public bool readDone;
		}

		public ChanneledArchivesFragment()
		{
		}

		public ChanneledArchivesFragment( MainActivity ma, ArchiveDef archive, DateTime start, DateTime end )
		{
			ar = archive;
			st = start;
			en = end;
			mainActivity = ma;
		}

		public override void OnSaveInstanceState( Bundle outState )
		{
			base.OnSaveInstanceState(outState);
			// These keys must match the ones read back in OnCreate.
			outState.PutString("Meter", meter.GetType().Name);
			outState.PutString("Channel", ar.ChannelDef.Prefix);
			outState.PutString("Archive", ar.Name);
			outState.PutLong("Start", st.Ticks);
			outState.PutLong("End", en.Ticks);
		}

		public override void OnCreate( Bundle savedInstanceState )
		{
			base.OnCreate(savedInstanceState);
			// On re-creation the archive is found again by meter type name, archive name and
			// channel prefix; SingleOrDefault yields null when nothing matches.
			if ( savedInstanceState != null ) {
				mainActivity = (MainActivity)Activity;
				Meter newMeter = Meter.FromTypeString(savedInstanceState.GetString("Meter"));
				string arName = savedInstanceState.GetString("Archive");
				string chName = savedInstanceState.GetString("Channel");
				ar = newMeter.Archives.SingleOrDefault(x => x.Name == arName && x.ChannelDef.Prefix == chName);
				st = new DateTime(savedInstanceState.GetLong("Start"));
				en = new DateTime(savedInstanceState.GetLong("End"));
			}
			
			// Takes one channel definition per group of archives that share ar's archive type, so
			// each such channel group gets pages.
			var cdefs = meter.Archives.Where(x => x.ArchiveType == ar.ArchiveType).GroupBy(x => x.ChannelDef).Select(grp => grp.First().ChannelDef).ToList();
			if ( meter is Logika6 ) cdefs.Sort(ChanneledTagsFragment.channel6sorter);

			foreach ( var chdef in cdefs ) {
				// Each definition covers channel numbers Start to Start+Count-1; for example Start
				// 1 and Count 2 give pages for channels 1 and 2.
				for ( int i = chdef.Start; i < chdef.Start+chdef.Count; i++ ) {
					channelViews.Add(new ChView { channel = new Channel(chdef, i), view = null });
				}
			}
		}

		public override View OnCreateView( LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState )
		{
			var view = inflater.Inflate(Resource.Layout.channeledarchivesfragment, container, false);
			mPager = (ViewPager)view.FindViewById(Resource.Id.chanArchPager);
			mPager.PageSelected += viewPager_PageSelected;
			var adapter = new ViewPagerAdapter_ar(this);
			mPager.Adapter = adapter;

			TabLayout tabLayout = (TabLayout)view.FindViewById(Resource.Id.chanArchTabs);
			tabLayout.SetupWithViewPager(mPager);
			// Calls the selection handler for page 0 directly, so the first page is read without
			// waiting for a selection event.
			viewPager_PageSelected(mPager, new ViewPager.PageSelectedEventArgs(0));
			return view;
		}

		private ViewPager mPager;

		/// <summary>
		/// Starts a read of the active page; a page already read returns at once because readDone
		/// is true.
		/// </summary>
		public void Shown()
		{
			showArchive();
		}

		private void viewPager_PageSelected( object sender, ViewPager.PageSelectedEventArgs e )
		{
			ActivePage = e.Position;
			showArchive();
		}

		private void showArchive()
		{
			// Nothing is read until OnCreateView has selected a page.
			if ( ActivePage < 0 ) return;
			int page = ActivePage;
			var cv = channelViews[page];
			Task.Factory.StartNew(() => {
				// страница читается одной задачей, даже если её выбирали несколько раз
				lock ( cv ) {
					if ( !cv.readDone ) {
						try {
							// Blocks the pool thread until InstantiateItem has made cv.layout and
							// the row height is known, because readArchives divides the layout
							// height by the row height.
							cv.initDoneEvt.WaitOne();
							rowHeightKnown.WaitOne();
							// readArchives catches its own errors and returns false, so readDone
							// stays false and the page can be read again.
							cv.readDone = readArchives(page);
						} catch ( Exception ex ) {
							Android.App.Application.SynchronizationContext.Post(_ => Toast.MakeText(Android.App.Application.Context, "Ошибка: " + ex.Message, ToastLength.Short).Show(), null);
						}
					}
				}
			});
		}

		private void onOverscroll( int direction )
		{
			// При прокрутке вверх в текущие сутки/час мы бы проверяли новые записи в БД - не имеет смысла, их все увидим сразу
			//                     в текущий месяц - тоже пока не имеет смысла
			if ( ar.ArchiveType == ArchiveType.Day || ar.ArchiveType == ArchiveType.Hour ) return;
			mainActivity.ShowWaitDialog();
			try {
				ChView cv = channelViews[ActivePage];
				// Only a pull past the top (direction < 0) loads data; a pull at the bottom only
				// shows and hides the wait dialog.
				if ( direction < 0 ) {
					// The new range ends before st. For interval archives it ends one interval
					// earlier and starts visibleRowsCount intervals before that; with Month and 12
					// rows, istEnd is st minus one month and istStart is 13 months before st.
					// Event archives take the 90 days up to one second before st.
					var istEnd = ar.ArchiveType.IsIntervalArchive ? shiftDate(st, ar.ArchiveType, -1) : st.AddSeconds(-1);
					var istStart = ar.ArchiveType.IsIntervalArchive ? shiftDate(istEnd, ar.ArchiveType, -visibleRowsCount) : st.AddDays(-LOOK_BACK_EVENT_DAYS);
					string[] _;
					var newRecords = InspectorApp.Instance.readArchive(ar, cv.channel.No, istStart, istEnd, out _);
					// An empty result still moves st back, so the next pull looks further into the
					// past.
					if ( newRecords.Length == 0 )
					{
						System.Threading.Thread.Sleep(500);
						mainActivity.ShowToast("больше данных нет", GravityFlags.Center, 0);
					} else {
						// The adapter's list is changed on the UI thread, together with its change
						// notification.
						mainActivity.RunOnUiThread(() => {
							(cv.adapter as ArchiveListAdapter).InsertBefore(newRecords);
							cv.adapter.NotifyDataSetChanged();
						});
					}
					st = istStart;
					mainActivity.RunOnUiThread(updateTitle);
				}
			} catch ( Exception ex ) {
				mainActivity.ShowToast("ошибка: " + ex.Message, GravityFlags.Center, 0);
			}
			mainActivity.HideWaitDialog();
		}


		/// <summary>
		/// Moves dt by count intervals of ar's archive type: months for Month, days for Day and
		/// Control, hours for Hour; any other type throws.
		/// </summary>
		private DateTime shiftDate( DateTime dt, ArchiveType at, int count )
		{
			if ( ar.ArchiveType.IsIntervalArchive ) {
				if ( ar.ArchiveType == ArchiveType.Month ) return dt.AddMonths(count);
				if ( ar.ArchiveType == ArchiveType.Day || ar.ArchiveType == ArchiveType.Control) return dt.AddDays(count);
				if ( ar.ArchiveType == ArchiveType.Hour ) return dt.AddHours(count);
			}
			throw new Exception("only interval archives are supported");
		}

		/// <summary>
		/// Returns the end of the interval that contains dt. Month intervals end at day rd, hour
		/// rh: with rd 25 and rh 10, a dt on day 26 gives day 25 of the next month and a dt on day
		/// 20 gives day 25 of the same month. Day and Control intervals end at hour rh, on the same
		/// day before rh and on the next day from rh onward. Hour intervals end at the next full
		/// hour, so 10:15 and 10:00 both give 11:00.
		/// </summary>
		private DateTime currentIntervalEnd(DateTime dt, ArchiveType at)
		{
			DateTime fict = DateTime.MinValue;
			if ( at == ArchiveType.Month ) {
				fict = new DateTime(dt.Year, dt.Month, InspectorApp.Instance.rd, InspectorApp.Instance.rh, 0, 0);
				if ( dt.Day > InspectorApp.Instance.rd || ( dt.Day == InspectorApp.Instance.rd && dt.Hour >= InspectorApp.Instance.rh ) ) fict = fict.AddMonths(1);
			} else if ( ar.ArchiveType == ArchiveType.Day || ar.ArchiveType == ArchiveType.Control ) {
				fict = new DateTime(dt.Year, dt.Month, dt.Day, InspectorApp.Instance.rh, 0, 0);
				if ( dt.Hour >= InspectorApp.Instance.rh ) fict = fict.AddDays(1);
			} else if ( ar.ArchiveType == ArchiveType.Hour ) {
				fict = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0).AddHours(1);
			} else {
				throw new ArgumentException("unsupported archiveType");
			}
			return fict;
		}

		private bool readArchives( int pageIdx )
		{
			mainActivity.ShowWaitDialog();
			try
			{
				ChView cv = channelViews[pageIdx];
				// Example: a 1000 px layout with 88 px rows gives 1000/88 + 1 = 12 rows.
				visibleRowsCount = cv.layout.Height / rowHeight + 1;

				List<ArchiveRecord> records = null;
				string[] engUnits = null;
				// Meter clock, taken as local time plus the stored time offset.
				var nowTm = DateTime.Now + InspectorApp.Instance.timeDiff;
				if ( st == DateTime.MinValue || en == DateTime.MinValue ) {
					if ( ar.ArchiveType.IsIntervalArchive ) {
						// The default range ends at the end of the current interval and spans one
						// screenful of intervals; event archives cover the last 90 days.
						en = currentIntervalEnd(nowTm, ar.ArchiveType);
						st = shiftDate(en, ar.ArchiveType, -visibleRowsCount);
					}
					else {
						en = nowTm;
						st = en.AddDays(-LOOK_BACK_EVENT_DAYS);
					}
				}

				records = InspectorApp.Instance.readArchive(ar, cv.channel.No, st, en, out engUnits).ToList();
				// For Month and Day archives, a record with no values is added for the open
				// interval when it lies in the range and the meter did not return it, so the
				// current period still gets a row.
				if ( ar.ArchiveType == ArchiveType.Month || ar.ArchiveType == ArchiveType.Day ) {
					var cie = currentIntervalEnd(nowTm, ar.ArchiveType);
					if ( cie >= st && cie <= en && !records.Any(x => x.timestamp == cie) )
						records.Add(new ArchiveRecord { timestamp = cie, values = new object[0] });
				}

				// The UI work is only posted, so true is returned before the list is built, and
				// exceptions thrown inside the posted code never reach the catch below.
				mainActivity.RunOnUiThread(() => {
					cv.layout.RemoveAllViews();
					if ( records.Count == 0 ) {
						cv.layout.SetGravity(GravityFlags.Center);
						var tv = new TextView(cv.layout.Context);
						tv.Text = "Нет данных";
						tv.SetTextColor(Color.Black);
						tv.Gravity = GravityFlags.Center;
						tv.SetHeight(88);
						cv.view = tv;
						cv.layout.AddView(tv);
					} else {
						mainActivity.RunOnUiThread(() => {
							cv.layout.SetGravity(GravityFlags.Top | GravityFlags.CenterHorizontal);
							MyExpandableListView exListView = new MyExpandableListView(mPager.Context);
							cv.view = exListView;
							if ( ar.ArchiveType.IsIntervalArchive ) {
								cv.adapter = new IntervalArchiveAdapter(this, exListView, mPager.Context, onOverscroll, ar, records.ToArray(), engUnits);
							} else {
								exListView.SetGroupIndicator(null);
								cv.adapter = new ServiceArchiveAdapter(exListView, mPager.Context, onOverscroll, ar, records.ToArray());
							}
							exListView.SetAdapter(cv.adapter);
							cv.adapter.NotifyDataSetChanged();
							// Archives other than Day and Hour open scrolled to their last row.
							if ( ar.ArchiveType != ArchiveType.Day && ar.ArchiveType != ArchiveType.Hour ) {
								exListView.SetSelection(exListView.Adapter.Count - 1);
							}
							cv.layout.AddView(exListView);
						});
					}
					updateTitle();
				});
				return true;
			}
			catch ( Exception ex )
			{
				mainActivity.ShowToast("Ошибка: " + ex.Message, GravityFlags.Center, 0);
				return false;
			}
			finally {
				// The wait dialog is hidden after both success and failure.
				mainActivity.HideWaitDialog();
			}
		}

		public override void OnHiddenChanged( bool hidden )
		{
			// Puts this fragment's title back when the fragment becomes visible again.
			if ( !hidden && !string.IsNullOrEmpty(Title) ) mainActivity.SetTitle(Title);
			base.OnHiddenChanged(hidden);
		}
		public string Title { get; private set; }

		/// <summary>
		/// Builds the title from the first character of the archive acronym and the range. The
		/// start is shown as one interval before st for interval archives and as st's date
		/// otherwise. Month uses "MMMM yyyy", Day and Control use "dd.MM.yy HH:00", and other types
		/// use "dd.MM.yy".
		/// </summary>
		private void updateTitle()
		{
			string fmt = "";
			DateTime intervalEndDate = st;
			if ( ar.ArchiveType.IsIntervalArchive ) {
				intervalEndDate = shiftDate(st, ar.ArchiveType, -1);
			} else {
				intervalEndDate = st.Date;
			}

			if (ar.ArchiveType == ArchiveType.Month ) {
				fmt = "MMMM yyyy";
			} else if ( ar.ArchiveType == ArchiveType.Day || ar.ArchiveType == ArchiveType.Control ) {
				fmt = "dd.MM.yy HH:00";
			} else {
				fmt = "dd.MM.yy";
			}
			Title = $"{ar.ArchiveType.Acronym[0]} [{intervalEndDate.ToString(fmt)} - {en.ToString(fmt)}]";
			mainActivity.SetTitle(Title);
		}

		/// <summary>
		/// Pager adapter whose page keys are page positions wrapped as Java objects. Keys map to
		/// channelViews by index, and each layout stays in its ChView, so a page that is re-added
		/// after DestroyItem keeps its content.
		/// </summary>
		internal class ViewPagerAdapter_ar : PagerAdapter
		{
			ChanneledArchivesFragment owner;

			public ViewPagerAdapter_ar( ChanneledArchivesFragment owner )
			{
				this.owner = owner;
			}

			#region implemented abstract members of PagerAdapter

			public override int Count { get { return owner.channelViews.Count; } }

			public override bool IsViewFromObject( View view, Java.Lang.Object obj )
			{
				// The key is the int returned by InstantiateItem; either the container layout or
				// the inner view counts as that page's view.
				int idx = Convert.ToInt32(obj);
				ChView cv = owner.channelViews[idx];
				return cv.layout == view || cv.view == view;
			}

			public override int GetItemPosition( Java.Lang.Object obj )
			{
				int idx = Convert.ToInt32(obj);
				// Returning the stored index keeps each page at its position when the data set
				// changes.
				return idx;
			}


			#endregion

			public override Java.Lang.Object InstantiateItem( ViewGroup container, int position )
			{
				ChView cv = owner.channelViews[position];
				// Each page's layout is built once; later calls attach the same layout again.
				if (cv.layout==null) {
					cv.layout = new RelativeLayout(container.Context);
					cv.layout.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
					cv.layout.SetGravity(GravityFlags.Center);

					LayoutInflater li = (LayoutInflater)container.Context.GetSystemService(Context.LayoutInflaterService);
					// An invisible sample row is added so that its height can be measured after
					// layout; MyLayoutListener removes it afterwards.
					LinearLayout ltRow = (LinearLayout)li.Inflate(Resource.Layout.ItvGridRow, null);
					ltRow.Visibility = ViewStates.Invisible;
					ltRow.ViewTreeObserver.AddOnGlobalLayoutListener(new MyLayoutListener(owner, cv.layout, ltRow));
					cv.layout.AddView(ltRow);

					TextView info = new TextView(cv.layout.Context);
					info.Text = "загрузка данных...";
					info.SetTextColor(Color.Black);
					info.Gravity = GravityFlags.Center;
					cv.view = info;
					cv.layout.AddView(info);
				}
				(container as ViewPager).AddView(cv.layout);
				// Releases any read of this page that is waiting for cv.layout.
				cv.initDoneEvt.Set();
				return position;
			}

			public override void DestroyItem( ViewGroup container, int position, Java.Lang.Object item )
			{
				ChView cv = owner.channelViews[position];
				if ( cv != null && cv.layout != null ) ( container as ViewPager ).RemoveView(cv.layout);
			}

			public override Java.Lang.ICharSequence GetPageTitleFormatted( int position )
			{
				ChView cv = owner.channelViews[position];
				return new Java.Lang.String(cv.channel.Name);
			}

			internal class MyLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
			{
				ChanneledArchivesFragment owner;
				RelativeLayout container;
				LinearLayout ltRow;

				internal MyLayoutListener( ChanneledArchivesFragment owner, RelativeLayout container, LinearLayout rowLayout )
				{
					this.owner = owner;
					this.container = container;
					ltRow = rowLayout;
				}

				/// <summary>
				/// Each page's sample row reports its height once, and then the listener and the
				/// row are removed. The latest report overwrites rowHeight, and rowHeightKnown
				/// stays set.
				/// </summary>
				public void OnGlobalLayout()
				{
					owner.rowHeight = ltRow.Height;
					owner.rowHeightKnown.Set();
					ltRow.ViewTreeObserver.RemoveGlobalOnLayoutListener(this);
					container.RemoveView(ltRow);
				}
			}
		}
	}
}
