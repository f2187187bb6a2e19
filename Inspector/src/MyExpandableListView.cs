/*
 * List view that reports vertical overscroll to its ArchiveListAdapter, as -1 at the top and +1 at
 * the bottom; the adapter passes it on to its load handler.
 */
using Android.Content;
using Android.Runtime;
using Android.Widget;

namespace Inspector {
	public class MyExpandableListView : ExpandableListView {
		public MyExpandableListView(Context context) : base(context) {}

		protected override void OnOverScrolled(int scrollX, int scrollY, bool clampedX, bool clampedY) {
			base.OnOverScrolled(scrollX, scrollY, clampedX, clampedY);
			if (clampedY) {
				if (FirstVisiblePosition ==0) {
					( ExpandableListAdapter as ArchiveListAdapter ).OnOverscroll(-1);
				} else if (LastVisiblePosition == Adapter.Count-1 && FirstVisiblePosition!=0) {
					( ExpandableListAdapter as ArchiveListAdapter ).OnOverscroll(1);
				}
			}
		}
	}
}
