/*
 * One archive row: an id, its timestamp and its column values.
 */
using System;

namespace Inspector {
	public class ArchiveRecord
	{
		public long id;
		public DateTime timestamp;
		public object[] values;
	}
}
