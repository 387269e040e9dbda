/*
 * Pairs a changed resource item with its notification and access times, and sorts records by their
 * notification.
 */
using System;

using GarreLix.Resources.Shared;

namespace GarreLix.Code.Globalization
{
		[Serializable]
		public class ChangedRecord : IComparable
		{
				public RecordNotification Notice;
				public DateTime LastAccess;
				public DateTime LastSnapshot;
				public ResItemBase Item;

				public int CompareTo(object obj)
				{
						ChangedRecord o = obj as ChangedRecord;

						// Records without a notice sort before records with one, two without are
						// equal, and only when both have a notice does RecordNotification decide.
						if (Notice == null && o.Notice != null)
								return -1;
                    
						if (Notice != null && o.Notice == null)
								return +1;
                    
						if (Notice == null && o.Notice == null)
								return 0;
                    
						return Notice.CompareTo(o.Notice);
				}
		}
}
