// Stand-in for Mono.Android's Android.Views and Android.Widget types that the app uses, with the
// Xamarin.Android.Support widgets (ViewPager, PagerAdapter, TabLayout, FloatingActionButton, AppCompatTextView).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { CenterHorizontal = 1, Center = 17, Top = 48 }

    public enum WindowFeatures { NoTitle = 1 }

    public interface IViewParent
    {
    }

    public class View : Java.Lang.Object
    {
        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        ViewStates visibility;
        ViewTreeObserver observer;
        IOnClickListener clickListener;
        internal IViewParent ParentRef;
        internal Android.App.Activity ContextMenuOwner;
        internal Android.Support.V4.App.Fragment Fragment;
        internal int FixedHeight = -1;

        public View(Context context) { Context = context; }
        public Context Context { get; }
        public int Id { get; set; } = -1;
        public Java.Lang.Object Tag { get; set; }
        public IViewParent Parent => ParentRef;
        public bool Enabled { get; set; } = true;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int Height { get; internal set; }
        public ViewTreeObserver ViewTreeObserver => observer ??= new ViewTreeObserver();
        internal ViewTreeObserver Observer => observer;
        public event EventHandler Click;

        public ViewStates Visibility
        {
            get => visibility;
            set { visibility = value; Phone.Invalidate(); }
        }

        public bool IsShown
        {
            get
            {
                for (View v = this; ; v = (View)v.ParentRef)
                {
                    if (v.visibility != ViewStates.Visible) return false;
                    if (v.ParentRef is Window) return true;
                    if (v.ParentRef == null) return false;
                }
            }
        }

        public void SetOnClickListener(IOnClickListener l) { clickListener = l; }
        internal Color? Background;
        public void SetBackgroundColor(Color color) { Background = color; }
        /// <summary>
        /// Always reports success without moving focus; Android's RequestFocus returns whether the
        /// view actually took focus, and it gives false for a view that is not focusable or not
        /// visible.
        /// </summary>
        public bool RequestFocus() => true;
        public View FindViewById(int id) => Find(id);
        public T FindViewById<T>(int id) where T : View => (T)Find(id);
        internal virtual View Find(int id) => Id == id ? this : null;

        public virtual bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            clickListener?.OnClick(this);
            return Click != null || clickListener != null;
        }

        protected virtual void OnOverScrolled(int scrollX, int scrollY, bool clampedX, bool clampedY) { }
        internal void OverScroll() => OnOverScrolled(0, 0, false, true);

        // Simple layout: wrap-content height at a width, and the size a parent gives.
        internal virtual int Measure(int width) => 144;

        internal int HeightFor(int width, int avail)
        {
            var lp = LayoutParameters;
            if (lp != null && lp.Height >= 0) return lp.Height;
            if (FixedHeight >= 0) return FixedHeight;
            if (lp != null && lp.Height == ViewGroup.LayoutParams.MatchParent && avail > 0) return avail;
            return Measure(width);
        }

        internal virtual void Arrange(int width, int height)
        {
            Height = height;
        }
    }

    public class ViewGroup : View, IViewParent
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
            internal float Weight;
        }

        List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public int ChildCount => children.Count;
        internal List<View> Children => children;
        internal void SetChildren(List<View> list) { children = list; }

        public View GetChildAt(int index)
        {
            var c = children;
            return index >= 0 && index < c.Count ? c[index] : null;
        }

        public void AddView(View child) { AddView(child, -1); }

        public void AddView(View child, int index)
        {
            // Android throws Java.Lang.IllegalStateException with this message, not
            // InvalidOperationException.
            if (child.ParentRef != null) throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.ParentRef = this;
            var c = new List<View>(children);
            c.Insert(index < 0 ? c.Count : index, child);
            children = c;
            Phone.Invalidate();
        }

        public void RemoveView(View view)
        {
            if (!children.Contains(view)) return;
            view.ParentRef = null;
            children = children.Where(x => x != view).ToList();
            Phone.Invalidate();
        }

        public void RemoveAllViews()
        {
            foreach (var v in children) v.ParentRef = null;
            children = new List<View>();
            Phone.Invalidate();
        }

        internal override View Find(int id)
        {
            if (Id == id) return this;
            foreach (var c in children)
            {
                var f = c.Find(id);
                if (f != null) return f;
            }
            return null;
        }

        internal IEnumerable<View> Shown => children.Where(c => c.Visibility != ViewStates.Gone);
        internal override int Measure(int width) => Shown.Select(c => c.HeightFor(width, 0)).DefaultIfEmpty(0).Max();

        internal override void Arrange(int width, int height)
        {
            base.Arrange(width, height);
            foreach (var c in children)
            {
                if (c.Visibility == ViewStates.Gone) c.Arrange(0, 0);
                else c.Arrange(width, Math.Min(height, c.HeightFor(width, height)));
            }
        }
    }

    // The window of an activity or a dialog: holds the content view.
    public class Window : Java.Lang.Object, IViewParent
    {
        internal View Content;
        internal int LayoutWidth = -1;

        internal void SetContent(View view)
        {
            if (Content != null) Content.ParentRef = null;
            Content = view;
            view.ParentRef = this;
            Phone.Invalidate();
        }

        /// <summary>
        /// Only the width is stored and the height is ignored, whereas Android's Window.SetLayout
        /// applies both to the window's layout.
        /// </summary>
        public void SetLayout(int width, int height) { LayoutWidth = width; }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        internal LayoutInflater(Context context) { this.context = context; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => Phone.Current.Res.Inflate(context, resource, root, attachToRoot);
    }

    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        public interface IOnGlobalLayoutListener
        {
            void OnGlobalLayout();
        }

        internal readonly List<IOnGlobalLayoutListener> Listeners = new List<IOnGlobalLayoutListener>();
        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener victim) { Listeners.Add(victim); }
        public void RemoveGlobalOnLayoutListener(IOnGlobalLayoutListener victim) { Listeners.Remove(victim); }
    }

    public interface IContextMenuContextMenuInfo
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IContextMenuContextMenuInfo MenuInfo { get; }
    }

    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
        void Clear();
    }

    public interface IContextMenu : IMenu
    {
    }

    sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal string Title;
        public int ItemId { get; internal set; }
        public IContextMenuContextMenuInfo MenuInfo { get; internal set; }
    }

    sealed class Menu : Java.Lang.Object, IContextMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        internal IContextMenuContextMenuInfo Info;

        /// <summary>
        /// groupId and order are ignored, so items stay in the order of the Add calls; Android
        /// sorts menu items by their order value.
        /// </summary>
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem { ItemId = itemId, Title = title, MenuInfo = Info };
            Items.Add(item);
            return item;
        }

        public void Clear() { Items.Clear(); }
    }

    public class KeyEvent : Java.Lang.Object
    {
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Done = 6 }

    [Flags]
    public enum ShowFlags { Implicit = 1 }

    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>
        /// Returns true without showing a keyboard and ignores the flags; Android returns whether
        /// the request could be made.
        /// </summary>
        public bool ShowSoftInput(View view, ShowFlags flags) => true;
    }
}

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum ToastLength { Short = 0 }

    public class Toast : Java.Lang.Object
    {
        readonly string text;
        Toast(string text) { this.text = text; }
        /// <summary>
        /// The context and duration are dropped; Android uses the duration to set how long the
        /// toast stays on screen.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        /// <summary>
        /// Ignored, unlike Android, where this sets where the toast appears on screen.
        /// </summary>
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
        public void Show() { Phone.Current.AddToast(text); }
    }

    public class TextView : View
    {
        public interface IOnEditorActionListener
        {
            bool OnEditorAction(TextView v, [GeneratedEnum] ImeAction actionId, KeyEvent e);
        }

        string text = "", error;

        public TextView(Context context) : base(context) { }
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public string Hint { get; set; }
        public InputTypes InputType { get; set; }
        public GravityFlags Gravity { get; set; }
        public Java.Lang.ICharSequence TextFormatted { set => Text = value?.ToString(); }

        public string Text
        {
            get => text;
            set
            {
                text = value ?? "";
                Phone.Invalidate();
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public string Error
        {
            get => error;
            set { error = value; Phone.Invalidate(); }
        }

        /// <summary>
        /// The colour is dropped, unlike Android, which redraws the text in it.
        /// </summary>
        public void SetTextColor(Color color) { }
        public void SetHeight(int pixels) { FixedHeight = pixels; }
        /// <summary>
        /// The listener is dropped, so no editor action is ever delivered; Android calls it when
        /// the keyboard's action key, such as Done, is pressed.
        /// </summary>
        public void SetOnEditorActionListener(IOnEditorActionListener l) { }
        /// <summary>
        /// Ignored; Android draws these drawables beside the text.
        /// </summary>
        public void SetCompoundDrawablesRelativeWithIntrinsicBounds(Drawable start, Drawable top, Drawable end, Drawable bottom) { }
        internal override int Measure(int width) => 60 * Math.Max(1, text.Trim().Split('\n').Length);
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { InputType = InputTypes.ClassText; }
        /// <summary>
        /// Ignored; Android moves the cursor or selection to this range.
        /// </summary>
        public void SetSelection(int start, int stop) { }
        internal override int Measure(int width) => Math.Max(150, base.Measure(width));
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        internal override int Measure(int width) => Math.Max(144, base.Measure(width));
    }

    public abstract class CompoundButton : Button
    {
        bool isChecked;
        protected CompoundButton(Context context) : base(context) { }

        public bool Checked
        {
            get => isChecked;
            set { isChecked = value; Phone.Invalidate(); }
        }

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        internal Drawable Drawable;
        public ImageView(Context context) : base(context) { }
        public void SetImageDrawable(Drawable drawable) { Drawable = drawable; Phone.Invalidate(); }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        /// <summary>
        /// Ignored. This RelativeLayout has no positioning rules of its own: its children are laid
        /// out by ViewGroup.Arrange, each at full width. Android places them by gravity and
        /// relative rules.
        /// </summary>
        public void SetGravity(GravityFlags gravity) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }
        bool Vertical => Orientation == Orientation.Vertical;
        internal override int Measure(int width) => Vertical ? Shown.Sum(c => c.HeightFor(width, 0)) : base.Measure(width);

        internal override void Arrange(int width, int height)
        {
            if (!Vertical)
            {
                // Horizontal layouts fall back to ViewGroup.Arrange, so each child gets the full
                // width instead of sharing the row as in Android.
                base.Arrange(width, height);
                return;
            }
            Height = height;
            var kids = Shown.ToList();
            float Weight(View c) => c.LayoutParameters == null ? 0 : c.LayoutParameters.Weight > 0 ? c.LayoutParameters.Weight : c.LayoutParameters.Height == LayoutParams.MatchParent ? 1 : 0;
            int used = kids.Where(c => Weight(c) == 0).Sum(c => c.HeightFor(width, 0));
            float total = kids.Sum(Weight);
            foreach (var c in Children)
            {
                if (c.Visibility == ViewStates.Gone) c.Arrange(0, 0);
                else c.Arrange(width, Weight(c) > 0 ? (int)(Math.Max(0, height - used) * Weight(c) / total) : c.HeightFor(width, 0));
            }
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
        bool IsEnabled(int position);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual bool IsEnabled(int position) => true;
        public void NotifyDataSetChanged() { Changed?.Invoke(); }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context context;
        readonly int resource;
        readonly IList<T> objects;
        public ArrayAdapter(Context context, int resource, T[] objects) { this.context = context; this.resource = resource; this.objects = objects; }
        public override int Count => objects.Count;
        public override T this[int position] => objects[position];
        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var v = convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false);
            // Uses the view itself if it is a TextView, else its first TextView descendant, and
            // First throws if there is none. Android's ArrayAdapter given only a resource requires
            // the whole layout to be a TextView and throws otherwise.
            var tv = v as TextView ?? Phone.Descendants(v).OfType<TextView>().First();
            tv.Text = objects[position]?.ToString();
            return v;
        }
    }

    public interface IExpandableListAdapter
    {
        int GroupCount { get; }
        int GetChildrenCount(int groupPosition);
        long GetGroupId(int groupPosition);
        long GetChildId(int groupPosition, int childPosition);
        View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        bool IsChildSelectable(int groupPosition, int childPosition);
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object, IExpandableListAdapter
    {
        internal event Action Changed;
        public abstract int GroupCount { get; }
        public abstract bool HasStableIds { get; }
        public abstract int GetChildrenCount(int groupPosition);
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);
        public void NotifyDataSetChanged() { Changed?.Invoke(); }
    }

    public abstract class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(long id) { Id = id; }
            public long Id { get; }
        }

        public class AdapterContextMenuInfo : Java.Lang.Object, IContextMenuContextMenuInfo
        {
            public AdapterContextMenuInfo(int position) { Position = position; }
            public int Position { get; }
        }

        protected AdapterView(Context context) : base(context) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;
        internal void OnItemClick(long id) { ItemClick?.Invoke(this, new ItemClickEventArgs(id)); }
    }

    public class ListView : AdapterView
    {
        IListAdapter adapter;
        internal int First, Last = -1, RowsWidth = -1, RowsHeight = -1;
        internal bool RowsDirty = true;

        public ListView(Context context) : base(context) { }
        public int FirstVisiblePosition => First;
        public int LastVisiblePosition => Last;

        public IListAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter is BaseAdapter old) old.Changed -= Refresh;
                adapter = value;
                if (adapter is BaseAdapter b) b.Changed += Refresh;
                First = 0;
                Refresh();
            }
        }

        internal void Refresh() { RowsDirty = true; Phone.Invalidate(); }
        public void SetSelection(int position) { First = position; Refresh(); }

        public int GetPositionForView(View view)
        {
            for (View v = view; v != null; v = v.Parent as View)
            {
                int i = Children.IndexOf(v);
                if (i >= 0 && v.Parent == this) return First + i;
            }
            return -1;
        }

        internal override int Measure(int width) => 150 * Math.Min(adapter?.Count ?? 0, 10);

        internal override void Arrange(int width, int height)
        {
            Height = height;
            if (RowsDirty || width != RowsWidth || height != RowsHeight) BuildRows(width, height);
            foreach (var r in Children) r.Arrange(width, r.HeightFor(width, 0));
        }

        // Builds the rows that fit from the first visible position, as Android's list does.
        void BuildRows(int width, int height)
        {
            RowsDirty = false;
            RowsWidth = width;
            RowsHeight = height;
            foreach (var r in Children) r.ParentRef = null;
            var rows = new List<View>();
            int n = adapter?.Count ?? 0, used = 0;
            First = Math.Max(0, Math.Min(First, n - 1));
            for (int p = First; p < n && used < height; p++)
            {
                // Rows are always requested with a null convertView, so every rebuild creates new
                // row views; Android's ListView passes recycled rows back to GetView.
                var v = adapter.GetView(p, null, this);
                rows.Add(v);
                used += v.HeightFor(width, 0);
            }
            while (used < height && First > 0)
            {
                var v = adapter.GetView(--First, null, this);
                rows.Insert(0, v);
                used += v.HeightFor(width, 0);
            }
            Last = n == 0 ? -1 : First + rows.Count - 1;
            foreach (var r in rows) r.ParentRef = this;
            SetChildren(rows);
        }
    }

    public class ExpandableListView : ListView
    {
        public interface IOnChildClickListener
        {
            bool OnChildClick(ExpandableListView parent, View clickedView, int groupPosition, int childPosition, long id);
        }

        public interface IOnGroupClickListener
        {
            bool OnGroupClick(ExpandableListView parent, View clickedView, int groupPosition, long id);
        }

        IExpandableListAdapter adapter;
        readonly HashSet<int> expanded = new HashSet<int>();
        internal IOnChildClickListener ChildListener;
        internal IOnGroupClickListener GroupListener;

        public ExpandableListView(Context context) : base(context) { }
        public IExpandableListAdapter ExpandableListAdapter => adapter;

        public void SetAdapter(IExpandableListAdapter adapter)
        {
            if (this.adapter is BaseExpandableListAdapter old) old.Changed -= Refresh;
            this.adapter = adapter;
            if (adapter is BaseExpandableListAdapter b) b.Changed += Refresh;
            expanded.Clear();
            Adapter = new Flat(this);
        }

        /// <summary>
        /// Ignored; Android draws this drawable as the expand indicator on group rows.
        /// </summary>
        public void SetGroupIndicator(Drawable groupIndicator) { }
        public void SetOnChildClickListener(IOnChildClickListener onChildClickListener) { ChildListener = onChildClickListener; }
        public void SetOnGroupClickListener(IOnGroupClickListener onGroupClickListener) { GroupListener = onGroupClickListener; }
        public bool IsGroupExpanded(int groupPosition) => expanded.Contains(groupPosition);
        public bool ExpandGroup(int groupPosition) { Refresh(); return expanded.Add(groupPosition); }
        public bool CollapseGroup(int groupPosition) { Refresh(); return expanded.Remove(groupPosition); }

        internal List<long> Positions()
        {
            var list = new List<long>();
            int n = adapter?.GroupCount ?? 0;
            for (int g = 0; g < n; g++)
            {
                list.Add(GetPackedPositionForGroup(g));
                if (expanded.Contains(g))
                {
                    int cn = adapter.GetChildrenCount(g);
                    for (int c = 0; c < cn; c++) list.Add(GetPackedPositionForChild(g, c));
                }
            }
            return list;
        }

        public long GetExpandableListPosition(int flatListPosition)
        {
            var p = Positions();
            return flatListPosition >= 0 && flatListPosition < p.Count ? p[flatListPosition] : 0xFFFFFFFFL;
        }

        internal int GetFlatListPosition(long packedPosition) => Positions().IndexOf(packedPosition);
        public static long GetPackedPositionForGroup(int groupPosition) => ((long)groupPosition & 0x7FFFFFFF) << 32;
        public static long GetPackedPositionForChild(int groupPosition, int childPosition) => long.MinValue | GetPackedPositionForGroup(groupPosition) | ((long)childPosition & 0xFFFFFFFF);
        public static int GetPackedPositionGroup(long packedPosition) => packedPosition == 0xFFFFFFFFL ? -1 : (int)((packedPosition & 0x7FFFFFFF00000000L) >> 32);
        public static int GetPackedPositionChild(long packedPosition) => packedPosition == 0xFFFFFFFFL || packedPosition >= 0 ? -1 : (int)(packedPosition & 0xFFFFFFFF);

        // The group and child (-1 for a group row) shown at a flat list position.
        internal (int Group, int Child) GroupAndChild(int flatListPosition)
        {
            long p = GetExpandableListPosition(flatListPosition);
            return (GetPackedPositionGroup(p), GetPackedPositionChild(p));
        }

        // The flat list of visible groups and children that the list's rows show.
        sealed class Flat : BaseAdapter
        {
            readonly ExpandableListView lv;
            public Flat(ExpandableListView lv) { this.lv = lv; }
            public override int Count => lv.Positions().Count;

            public override long GetItemId(int position)
            {
                var (g, c) = lv.GroupAndChild(position);
                return c < 0 ? lv.adapter.GetGroupId(g) : lv.adapter.GetChildId(g, c);
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var (g, c) = lv.GroupAndChild(position);
                return c < 0 ? lv.adapter.GetGroupView(g, lv.IsGroupExpanded(g), convertView, parent)
                    : lv.adapter.GetChildView(g, c, c == lv.adapter.GetChildrenCount(g) - 1, convertView, parent);
            }
        }
    }

    public class Spinner : AdapterView
    {
        IListAdapter adapter;
        int selected;

        public Spinner(Context context) : base(context) { }
        public int SelectedItemPosition => selected;

        public IListAdapter Adapter
        {
            get => adapter;
            set { adapter = value; selected = 0; Phone.Invalidate(); }
        }

        public void SetSelection(int position) { selected = position; Phone.Invalidate(); }

        internal override void Arrange(int width, int height)
        {
            foreach (var c in Children.ToList()) RemoveView(c);
            if (adapter != null && selected >= 0 && selected < adapter.Count) AddView(adapter.GetView(selected, null, this));
            base.Arrange(width, height);
        }
    }
}

namespace Android.Support.V4.View
{
    using View = Android.Views.View;

    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new NotSupportedException();
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => throw new NotSupportedException();
        public virtual int GetItemPosition(Java.Lang.Object @object) => -1;
        public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;
    }

    public class ViewPager : ViewGroup
    {
        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position) { Position = position; }
            public int Position { get; }
        }

        PagerAdapter adapter;
        int current;
        readonly Dictionary<int, Java.Lang.Object> items = new Dictionary<int, Java.Lang.Object>();

        public ViewPager(Context context) : base(context) { }
        public event EventHandler<PageSelectedEventArgs> PageSelected;

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                foreach (var i in items) adapter.DestroyItem(this, i.Key, i.Value);
                items.Clear();
                adapter = value;
                current = 0;
                Populate();
            }
        }

        public int CurrentItem
        {
            get => current;
            set
            {
                // Out-of-range values are ignored here, while Android's ViewPager clamps them to
                // the first or last page.
                if (adapter == null || value < 0 || value >= adapter.Count || value == current) return;
                current = value;
                Populate();
                PageSelected?.Invoke(this, new PageSelectedEventArgs(value));
            }
        }

        // Keeps the current page and one page at each side, as Android's default offscreen limit does.
        void Populate()
        {
            if (adapter == null) return;
            foreach (var i in items.Where(x => Math.Abs(x.Key - current) > 1).ToList())
            {
                adapter.DestroyItem(this, i.Key, i.Value);
                items.Remove(i.Key);
            }
            for (int p = Math.Max(0, current - 1); p <= Math.Min(adapter.Count - 1, current + 1); p++)
            {
                if (!items.ContainsKey(p)) items[p] = adapter.InstantiateItem(this, p);
            }
            Phone.Invalidate();
        }

        internal View CurrentView => adapter != null && items.TryGetValue(current, out var o) ? Children.FirstOrDefault(c => adapter.IsViewFromObject(c, o)) : null;
        internal override int Measure(int width) => 0;
    }
}

namespace Android.Support.Design.Widget
{
    using Android.Support.V4.View;

    public class TabLayout : Android.Views.View
    {
        internal ViewPager Pager;
        public TabLayout(Context context) : base(context) { }
        /// <summary>
        /// Only remembers the pager. No tabs are built from the adapter's page titles, and tabs and
        /// pages are not linked, unlike the support library's TabLayout.
        /// </summary>
        public void SetupWithViewPager(ViewPager viewPager) { Pager = viewPager; }
    }

    public class FloatingActionButton : Android.Widget.ImageView
    {
        public FloatingActionButton(Context context) : base(context) { }
    }
}

namespace Android.Support.V7.Widget
{
    public class AppCompatTextView : Android.Widget.TextView
    {
        public AppCompatTextView(Context context) : base(context) { }
    }
}
