/*
 * Extends a binary resource item with alternative contender versions and with a check for pending
 * edits that merges an edited contender into a new item.
 */
using System;
using System.Xml.Serialization;
using GarreLix.Resources.Encoders;

namespace GarreLix.Resources.Shared
{
    [Serializable]  
    public class ResBinItem : ResBinItemBase, IComparable
    {
            /// <summary>
            /// A seed item never has contenders: the getter returns an empty array and the setter
            /// ignores new values.
            /// </summary>
            public bool Seed;

            public ResOptBinItem[] _contenders;

            public ResOptBinItem[] Contenders 
            {
                    get
                    {
                            if (Seed) return new ResOptBinItem[0];
                            return _contenders;
                    }

                    set{if(!Seed) _contenders = value;}
            }

				/// <summary>
				/// A null or non-ResBinItem argument sorts first. Seeds come before non-seeds, then
				/// items order by ID as strings, and equal IDs order by LocID.
				/// </summary>
				public int CompareTo(object obj)
				{
						ResBinItem o = obj as ResBinItem;

						if (o == null)
								return 1;

                    if (Seed && o.Seed == false)
							     return -1;

                    if (Seed == false && o.Seed)
							     return 1;

						if (ID == o.ID)
						{
								if (LocID != o.LocID)
									 	return LocID - o.LocID;

								return 0;
						}
						return string.Compare(ID, o.ID);
				}

				/// <summary>
				/// Returns this item when it is modified itself; otherwise the first modified
				/// contender is copied into a new non-seed item carrying this item's identity and
				/// the contender's content, type and note.
				/// </summary>
				public bool IsModified(out ResBinItem Changed)
				{
						if (Modified)
						{
								Changed = this;
								return true;
						}

						// For a seed, Contenders is an empty array, so only the seed's own
						// Modified flag can report a change.
						if (Contenders != null)
								foreach (ResOptBinItem c in Contenders)
							     	    if (c.Modified)
						               {
										       Changed = new ResBinItem();
			 					           Changed.ID = ID;
			 					           Changed.LocID = LocID;
			 					           Changed.Culture = Culture;
			 					           Changed.Editable = true;
			 					           Changed.Modified = true;
			 					           Changed.ProjectID = ProjectID;
										   Changed.ContextID = ContextID;
			 					           Changed.Seed = false;

                                    Changed.ContentType = c.ContentType;
			 					           Changed.Data = c.Data;
										   Changed.Note = c.Note;

										   return true;
						               }

						Changed = null;

						return false;
				}
        }
}
