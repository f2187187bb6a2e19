/*
 * Shows a meter's tags split by channel, with one ViewPager page and tab for each channel number.
 * OnCreate builds the channel list from the tag definitions of the requested kinds. The pager
 * adapter builds each page's tag tree only the first time that page is shown. A one-shot timer
 * re-arms itself after every tick. Each tick refreshes the rows visible on the active page at most
 * once per second, and also reads the page's never-read tags in batches of up to 16 until none are
 * left. channelViews is indexed by page position and is shared between the fragment, its timer
 * thread and the adapter.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Support.V4.View;
using Android.Support.Design.Widget;
using Logika.Meters;
using Java.Lang;
using Android.Util;
using System.Threading;
using Android.App;
using Android.Graphics;
using System.Dynamic;

namespace Inspector
{
    public class ChanneledTagsFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Per-page state. view, elView and tagsAdapter stay null until the pager first
        /// instantiates the page, and the timer skips or returns early on such pages.
        /// </summary>
        internal class ChView
        {
            internal Channel channel;
            internal View view;
            internal ExpandableListView elView;
            internal VTagTreeAdapter tagsAdapter;
            /// <summary>
            /// Set once a background pass finds no unread tags, so that page is never scanned
            /// again.
            /// </summary>
            internal bool allTagsUpdated;
        }

        private ViewPager mPager;

        System.Timers.Timer timer;
        /// <summary>
        /// Milliseconds between refreshes of visible rows. The timer itself ticks much more often.
        /// </summary>
        const int VISIBLE_TAGS_UPDATE_INTERVAL = 1000;

        internal MainActivity mainActivity;
        internal Meter meter { get; private set; }
        internal TagKind[] tagKinds { get; private set; }
        internal List<ChView> channelViews = new List<ChView>();
        /// <summary>
        /// Page index written by PageSelected on the UI thread and read by the timer thread.
        /// </summary>
        int ActivePage = 0;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first eligible tick refreshes visible rows at once.
        /// </summary>
        DateTime lastVisUpdate;
        /// <summary>
        /// Largest number of unread tags requested in one background refresh.
        /// </summary>
        const int MAX_BKG_UPDATE_PACK = 16;

        // для восстановления фрагмента системой
        public ChanneledTagsFragment() : this(null)
        {
        }

        /// <summary>
        /// Leaves meter and tagKinds empty. OnCreate refills them from the saved bundle when the
        /// system re-creates the fragment.
        /// </summary>
        public ChanneledTagsFragment(MainActivity ma)
        {
            meter = null;
            tagKinds = new TagKind[] { };
            mainActivity = ma;
        }

        public ChanneledTagsFragment(MainActivity ma, Meter meter, TagKind[] tagKinds)
        {
            this.meter = meter;
            this.tagKinds = tagKinds;
            mainActivity = ma;
        }

        /// <summary>
        /// Saves the meter type name and the tag kind names as strings. OnCreate parses them back
        /// with Meter.FromTypeString and Enum.Parse.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString("Meter", meter.GetType().Name);
            string[] sTagKinds = tagKinds.Select(x => x.ToString()).ToArray();
            outState.PutStringArray("tagKinds", sTagKinds);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (savedInstanceState != null)
            {
                mainActivity = (MainActivity)Activity;
                meter = Meter.FromTypeString(savedInstanceState.GetString("Meter"));
                string[] nTagKinds = savedInstanceState.GetStringArray("tagKinds");
                tagKinds = nTagKinds.Select(x => (TagKind)System.Enum.Parse(typeof(TagKind), x)).ToArray();
            }
            // Collects the distinct channel definitions among tags of the requested kinds. GroupBy
            // keeps them in first-seen order.
            var channelDefList = meter.Tags.All.Where(x => tagKinds.Contains(x.Kind)).GroupBy(x => x.ChannelDef).Select(grp => grp.First().ChannelDef).ToList();
            if (meter is Logika6)
            {
                // Logika6 channels are ordered by the prefix table in channel6sorter.
                channelDefList.Sort(channel6sorter);
            }
            channelViews.Clear();
            foreach (var channelDef in channelDefList)
            {
                // Adds one page per channel number in [Start, Start+Count). For example, Start=1
                // and Count=3 give channels 1, 2 and 3.
                for(int k = channelDef.Start; k < channelDef.Start + channelDef.Count; k++)
                {
                    channelViews.Add(new ChView() { channel = new Channel(channelDef, k), elView = null });
                }
            }
            ActivePage = 0;
            // The first tick comes after 100 ms. AutoReset is false and Timer_Elapsed re-enables
            // the timer at its end, so ticks never overlap and the next one starts about 100 ms
            // after the previous one finishes.
            timer = new System.Timers.Timer();
            timer.Interval = 100;
            timer.AutoReset = false;
            timer.Elapsed += Timer_Elapsed;
            timer.Enabled = true;
        }

        public override void OnDestroy()
        {
            // фрагмент убран - таймер больше не перезапускается
            timer.Elapsed -= Timer_Elapsed;
            timer.Dispose();
            base.OnDestroy();
        }

        /// <summary>
        /// Orders channel definitions by where their lowercased prefix sits in a fixed table. For
        /// example, "т" (1) minus "г" (3) is -2, so "т" comes first. A prefix not in the table gets
        /// -1 and sorts before all others.
        /// </summary>
        public static int channel6sorter(ChannelDef a, ChannelDef b)
        {
            string[] prefixes = new[] { "0", "т", "п", "г", "к", "р" };
            int aOrd = Array.IndexOf(prefixes, a.Prefix.ToLower());
            int bOrd = Array.IndexOf(prefixes, b.Prefix.ToLower());
            return aOrd - bOrd;
        }

        /// <summary>
        /// The pager adapter builds the pages, and SetupWithViewPager makes one tab per page using
        /// the adapter's page titles.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_channeledtags, container, false);

            mPager = (ViewPager)view.FindViewById(Resource.Id.pager);
            mPager.PageSelected += viewPager_PageSelected;
            ViewPagerAdapter_Tags adapter = new ViewPagerAdapter_Tags(this);
            mPager.Adapter = adapter;
            TabLayout tabLayout = (TabLayout)view.FindViewById(Resource.Id.chtabs);
            tabLayout.SetupWithViewPager(mPager);

            return view;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Work happens only while the activity and fragment are
        /// visible and the activity is not blocking fragments. Any exception is swallowed, so the
        /// timer is always re-armed below.
        /// </summary>
        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (mainActivity.IsVisible && this.IsVisible && !mainActivity.blockFragmentsFlag)
                {
                    ChView chView = channelViews[ActivePage];
                    if (chView.view != null)
                    {
                        if ((DateTime.Now - lastVisUpdate).TotalMilliseconds > VISIBLE_TAGS_UPDATE_INTERVAL)
                        {
                            updateVisibleTags(chView);
                            lastVisUpdate = DateTime.Now;
                        }
                    }
                    // Background reading covers only the active page and continues on every tick
                    // until that page reports nothing left.
                    if (!chView.allTagsUpdated)
                    {
                        updateInvisibleTags(chView);
                    }
                }
            }
            catch (System.Exception) { }
            timer.Enabled = true;
        }

        void viewPager_PageSelected(object sender, ViewPager.PageSelectedEventArgs e)
        {
            ActivePage = e.Position;
        }

        /// <summary>
        /// Send blocks the timer thread until the UI thread has collected the tags in the visible
        /// rows. The tags are then refreshed synchronously on the timer thread with the second
        /// argument false. Post then asks the list to redraw without waiting. The method stops
        /// early if the list has no laid-out rows or its adapter is not a VTagTreeAdapter.
        /// </summary>
        void updateVisibleTags(ChView cv)
        {
            VTagTreeAdapter adapter = null;
            List<DataTag> tags = new List<DataTag>();
            // видимые строки списка определяются в потоке UI, чтение тегов - в потоке таймера
            Application.SynchronizationContext.Send(_ =>
            {
                ExpandableListView lv = (ExpandableListView)cv.view.FindViewById(Resource.Id.tagsView);
                if (lv == null)
                    return;
                View fstChild = lv.GetChildAt(0);
                if (fstChild == null)
                    return;
                adapter = lv.ExpandableListAdapter as VTagTreeAdapter;
                if (adapter == null)
                    return;
                int first = lv.FirstVisiblePosition;
                int last = lv.LastVisiblePosition;
                for (int i = first; i <= last; i++)
                {
                    // Converts a flat row index to a packed group/child position. Android reports
                    // child -1 for group header rows.
                    long pos = lv.GetExpandableListPosition(i);
                    int group = ExpandableListView.GetPackedPositionGroup(pos);
                    int child = ExpandableListView.GetPackedPositionChild(pos);
                    Tag t = adapter.GetItem(group, child);
                    if (t is DataTag)
                    {
                        tags.Add(t as DataTag);
                    }
                }
            }, null);
            if (adapter == null)
                return;
            InspectorApp.Instance.RefreshTags(tags.ToArray(), false);
            Application.SynchronizationContext.Post(_ => { adapter.NotifyDataSetChanged(); }, null);
        }

        /// <summary>
        /// Walks one tree node recursively. A DataTag is added only while its TimeStamp is still
        /// DateTime.MinValue, meaning it has never been read, and only while the list holds fewer
        /// than MAX_BKG_UPDATE_PACK entries. A container passes each of its tags through the same
        /// check.
        /// </summary>
        void addTagExploreBranches(List<Tag> list, Tag elm)
        {
            if (elm is DataTag)
            {
                var dt = elm as DataTag;
                if (dt.TimeStamp == DateTime.MinValue && list.Count < MAX_BKG_UPDATE_PACK)
                {
                    list.Add(dt);
                }
            }
            else if (elm is DataTag6Container)
            {
                var cont = elm as DataTag6Container;
                foreach (DataTag tag in cont.tags)
                {
                    addTagExploreBranches(list, tag);
                }
            }
        }

        void updateInvisibleTags(ChView cv)
        {
            List<Tag> tags = new List<Tag>();

            if (cv.tagsAdapter == null)
                return;
            // Stops once a full batch is gathered. Because addTagExploreBranches never exceeds the
            // limit, the equality check is enough.
            foreach (var b in cv.tagsAdapter.Tags)
            {
                addTagExploreBranches(tags, b);
                if (tags.Count == MAX_BKG_UPDATE_PACK)
                    break;
            }

            if (tags.Count > 0)
            {
                // The Cast cannot fail, because addTagExploreBranches adds only DataTag instances.
                InspectorApp.Instance.RefreshTags(tags.Cast<DataTag>().ToArray(), true);
            }
            else
            {
                // No unread tags remain, so later ticks skip this page.
                cv.allTagsUpdated = true;
            }
        }

        /// <summary>
        /// Builds the top-level tag list for one channel from the meter's definitions with the same
        /// channel prefix and a requested kind. Every DataTag starts with TimeStamp
        /// DateTime.MinValue, which the background pass reads as "never read". Logika6 arrays and
        /// indexed structure members become DataTag6Container nodes. curCont carries the current
        /// container across consecutive definitions.
        /// </summary>
        internal Tag[] fillTagList(Channel channel, TagKind[] tagKinds)
        {
            List<Tag> list = new List<Tag>();
            DataTag6Container curCont = null;

            var fellows = meter.Tags.All.Where(x => x.ChannelDef.Prefix == channel.Prefix).ToArray();
            foreach (var tagDef in fellows)
            {
                if (tagKinds.Contains(tagDef.Kind))
                {
                    int channelNo = channel.No;
                    if (tagDef is TagDef4L)
                    {
                        TagDef4L tag = (TagDef4L)tagDef;
                        DataTag dataTag = new DataTag(tagDef, channelNo);
                        dataTag.EU = tag.Units;
                        dataTag.TimeStamp = DateTime.MinValue;
                        list.Add(dataTag);
                    }
                    else if (tagDef is TagDef4M)
                    {
                        TagDef4M tag = (TagDef4M)tagDef;
                        DataTag dataTag = new DataTag(tagDef, channelNo);
                        dataTag.EU = tag.Units;
                        dataTag.TimeStamp = DateTime.MinValue;
                        list.Add(dataTag);
                    }
                    else if (tagDef is DataTagDef6)
                    {
                        DataTagDef6 t6 = (DataTagDef6)tagDef;
                        if (t6.NodeType == Tag6NodeType._array)
                        {
                            // Expands an array into leaf definitions named with a two-digit
                            // suffix. For example, Count 3 gives Name_00, Name_01 and Name_02 with
                            // indexes 0 to 2.
                            int cnt = t6.Count.Value;
                            var elements = new DataTagDef6[cnt];
                            for (int i = 0; i < cnt; i++)
                            {
                                elements[i] = new DataTagDef6(channel, Tag6NodeType._leaf, t6.Name + "_" + i.ToString("00"), t6.StdVar, t6.Kind, t6.isBasicParam, t6.UpdateRate,
                                    t6.Ordinal, t6.Description + ", элемент " + i, t6.ElementType, t6.DbType, i, null, "", "");
                            }
                            curCont = new DataTag6Container(t6, channel.No, elements);
                            list.Add(curCont);
                        }
                        else
                        {
                            if (t6.Index != null)
                            {
                                // A container is created only when the ordinal differs from the
                                // previous member's. Later members with the same ordinal add
                                // nothing, because the container already holds every indexed
                                // definition with that ordinal.
                                if (curCont == null || curCont.Ordinal != t6.Ordinal)
                                {
                                    // The container's parent is the single structure node with the
                                    // same ordinal. SingleOrDefault throws if more than one
                                    // matches.
                                    var parent = (DataTagDef6)fellows.SingleOrDefault(x => ((DataTagDef6)x).NodeType == Tag6NodeType._structure && x.Ordinal == t6.Ordinal);
                                    var elements = fellows.Where(x => x.Ordinal == t6.Ordinal && (x as DataTagDef6).Index != null).Cast<DataTagDef6>().ToArray();
                                    curCont = new DataTag6Container(parent, channel.No, elements);
                                    list.Add(curCont);
                                }
                            }
                            else
                            {
                                // A plain leaf breaks the run, so a later indexed member, even one
                                // with the same ordinal, starts a new container.
                                curCont = null;
                                DataTag dataTag = new DataTag(tagDef, channelNo);
                                dataTag.TimeStamp = DateTime.MinValue;
                                list.Add(dataTag);
                            }
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Compares by channel, then by ordinal. A TagDef4M ordinal of 100000 or more encodes its
        /// own channel: for example, 200015 becomes channel 2, ordinal 15. The result is (channel
        /// difference) * 100000 plus the ordinal difference.
        /// </summary>
        int vtagCompare(Tag a, Tag b)
        {
            int i = a.Channel.No, j = a.Ordinal, k = b.Channel.No, l = b.Ordinal;
            if (a.def is TagDef4M && ((TagDef4M)a.def).Ordinal >= 100000)
            {
                i = ((TagDef4M)a.def).Ordinal / 100000;
                j = ((TagDef4M)a.def).Ordinal % 100000;
            }
            if (b.def is TagDef4M && ((TagDef4M)b.def).Ordinal >= 100000)
            {
                k = ((TagDef4M)b.def).Ordinal / 100000;
                l = ((TagDef4M)b.def).Ordinal % 100000;
            }
            return (i - k) * 100000 + j - l;
        }
    }

    /// <summary>
    /// Supplies one page per entry of the owner's channelViews. Each page's key object is its
    /// position boxed as a Java Integer, and page views are cached in ChView and reused.
    /// </summary>
    class ViewPagerAdapter_Tags : PagerAdapter, ExpandableListView.IOnChildClickListener, ExpandableListView.IOnGroupClickListener
    {
        ChanneledTagsFragment owner;

        public ViewPagerAdapter_Tags(ChanneledTagsFragment owner)
        {
            this.owner = owner;
        }

        public override int Count
        {
            get {
                return owner.channelViews.Count;
            }
        }

        /// <summary>
        /// obj is the Integer key returned by InstantiateItem, so it maps straight back to the
        /// page's cached view.
        /// </summary>
        public override bool IsViewFromObject(View view, Java.Lang.Object obj)
        {
            int ord = Convert.ToInt32(obj);
            var chView = owner.channelViews[ord];
            return chView.view == view;
        }

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            ChanneledTagsFragment.ChView chView = owner.channelViews[position];
            // Inflates the page and fills its tag tree only once. Later calls re-add the cached
            // view.
            if (chView.view == null)
            {
                LayoutInflater inflater = (LayoutInflater)container.Context.GetSystemService(Activity.LayoutInflaterService);

                chView.view = inflater.Inflate(Resource.Layout.page_tags, null);
                var tags = owner.fillTagList(chView.channel, owner.tagKinds);
                var lv = (ExpandableListView)chView.view.FindViewById(Resource.Id.tagsView);
                chView.tagsAdapter = new VTagTreeAdapter(container.Context, tags);
                lv.SetAdapter(chView.tagsAdapter);
                lv.SetGroupIndicator(null);
                chView.elView = lv;

                lv.SetOnChildClickListener(this);
                lv.SetOnGroupClickListener(this);
            }

            container.AddView(chView.view);

            return new Java.Lang.Integer(position);
        }

        /// <summary>
        /// The row view's Tag holds the adapter's TagViewHolder. When it carries a tag, an edit
        /// dialog opens and true consumes the click. Otherwise false leaves the list's default
        /// handling, such as expanding a group, in place.
        /// </summary>
        bool processClick(View clickedRowView)
        {
            var tag = (clickedRowView.Tag as VTagTreeAdapter.TagViewHolder);
            if (tag.vtag != null)
            {
                EditTagDialog dlg = new EditTagDialog(owner.mainActivity, tag.vtag);
                dlg.Show();
                return true;
            }
            return false;
        }

        public bool OnChildClick(ExpandableListView parent, View clickedView, int groupPosition, int childPosition, long id)
        {
            return processClick(clickedView);
        }

        public bool OnGroupClick(ExpandableListView parent, View clickedView, int groupPosition, long id)
        {
            return processClick(clickedView);
        }

        /// <summary>
        /// The view is detached from the pager but stays cached in ChView for the next
        /// InstantiateItem.
        /// </summary>
        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object item)
        {
            View view = owner.channelViews[position].view;
            ((ViewPager)container).RemoveView(view);
        }

        /// <summary>
        /// The tab title is the channel's Name.
        /// </summary>
        public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            var chView = owner.channelViews[position];
            return new Java.Lang.String(chView.channel.Name);
        }
    }
}
