/*
 * Base for the expandable-list adapters that show archive records: it holds the record list for
 * subclasses, lets older records be prepended, and turns list overscroll into a background call of
 * the supplied handler, one call at a time.
 */
using System;
using System.Collections.Generic;
using Logika.Meters;
using Android.Widget;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Graphics;
using Android.OS;
using Android.Content.Res;
using System.Threading.Tasks;
using Android.Graphics.Drawables;
using System.Threading;
namespace Inspector {
	public abstract class ArchiveListAdapter : BaseExpandableListAdapter {
		protected MyExpandableListView elv;
		protected Context Context;
		protected List<ArchiveRecord> items;
		protected ArchiveDef archive;
		Action<int> overscrollHandler;
		Semaphore ovsLoadingSemaphore = new Semaphore(1, 1);

		public ArchiveListAdapter( MyExpandableListView listView, Context context, Action<int> onOverscroll, ArchiveDef archive, ArchiveRecord[] Items )
		{
			this.elv = listView;
			Context = context;
			this.archive = archive;
			items = new List<ArchiveRecord>(Items);
			overscrollHandler = onOverscroll;
		}

		public void OnOverscroll(int direction)
		{
			// WaitOne(0) does not block, so an overscroll that arrives while a handler is still
			// running is dropped rather than queued.
			if ( !ovsLoadingSemaphore.WaitOne(0) ) return;
			Task.Factory.StartNew(() => {
				overscrollHandler?.Invoke(direction);
				ovsLoadingSemaphore.Release();
			});
		}

		internal void InsertBefore(ArchiveRecord[] records)
		{
			// Records go in front of the existing ones; the caller then notifies the list on the
			// UI thread.
			items.InsertRange(0, records);
		}
	}
}
