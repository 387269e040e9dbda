/*
 * Base control for resource iterators that walk sets of ResItemIndex values and can be chained
 * with other iterators. Derived classes supply the Local methods for their own set, while the
 * public GetFirst, GetLast, StartAt, NextItem, PrevItem and Contains combine this set with the
 * next iterator according to joinType. Join sets up the chain and returns its argument, so calls
 * can be chained; each public method reaches further down the chain through the next iterator's
 * own public methods. Static helpers convert id bytes to and from hex text.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;
using GarreLix.Resources.Encoders;

namespace GarreLix.Resources.Shared
{
    public class ResIterUIBase : System.Windows.Forms.UserControl, IResEnum
    {
			private string _dbname = "";
			/// <summary>
			/// Only the part after the last backslash is kept, so a full database path is stored as
			/// its file name.
			/// </summary>
			public string DBName{get{return _dbname;}set{int i = value.LastIndexOf('\\');
								   if (i != -1) _dbname = value.Substring(i+1); else _dbname = value;}}

								   /// <summary>
								   /// These members throw here, so each usable iterator type has to
								   /// override them.
								   /// </summary>
								   public virtual ResIteratorType IterType
								   {
										   get
										   {
												   throw new Exception("This is the base class that should not be used directly");
										   }
								   }

								   public virtual string ShortName
								   {
										   get
										   {
												   throw new Exception("This is the base class that should not be used directly");
										   }
								   }

								   public virtual string Description
								   {
										   get
										   {
												   throw new Exception("This is the base class that should not be used directly");
										   }
								   }

								   public virtual string Filter
								   {
										   get
										   {
												   throw new Exception("This is the base class that should not be used directly");
										   }
										   set
										   {
												   throw new Exception("This is the base class that should not be used directly");
										   }
								   }

								   public virtual ResItemIndex Current
								   {
									get
									{
										throw new Exception("This is the base class that should not be used directly");
									}
								   }

								   // derived classes override these functions
								   protected virtual ResItemIndex LocalGetFirst()
								   {
										   throw new Exception("This is the base class that should not be used directly");
								   }
								   protected virtual ResItemIndex LocalGetLast()
								   {
										   throw new Exception("This is the base class that should not be used directly");
								   }

								   protected virtual bool LocalStartAt(ref ResItemIndex resid)
								   {
										   throw new Exception("This is the base class that should not be used directly");
								   }

								   protected virtual bool LocalNextItem(out ResItemIndex resid)
								   {
										   throw new Exception("This is the base class that should not be used directly");
								   }

								   protected virtual bool LocalPrevItem(out ResItemIndex resid)
								   {
										   throw new Exception("This is the base class that should not be used directly");
								   }

								   protected virtual bool LocalContains(ResItemIndex resid)
								   {
										   throw new Exception("This is the base class that should not be used directly");
								   }
								   /// <summary>
								   /// Does nothing here; derived iterators may override it.
								   /// </summary>
								   public virtual void ResetContent()
								   {
								   }

								   public event ResSetEnforcedHandler EnforceChanged;
								   public bool Enforced
								   {
											get{ return _enforced;}
											// The event fires on every assignment, even when the
											// value does not change, and passes the new value.
											set{ _enforced = value; if (EnforceChanged != null) EnforceChanged(this, value);}
								   }

								   private bool _enforced;


								   /// <summary>
								   /// Static, so one table is shared by every iterator instance;
								   /// nothing in this class assigns it.
								   /// </summary>
								   public static Hashtable CurrentDirs;

								   //**************************************************
								   // The following functions are specific to set theory
								   //**************************************************
								   protected IResEnum nextIter = null;
								   /// <summary>
								   /// Only read when nextIter is set; Join clears nextIter for
								   /// ResSetJoinType.None, so the switches below never see None.
								   /// </summary>
								   protected ResSetJoinType joinType;

								   /// <summary>
								   /// Moves both this and the chained iterator to their first
								   /// items, so the whole chain is rewound. The local first item
								   /// wins; the chained iterator's first is returned only when this
								   /// set is empty.
								   /// </summary>
								   public ResItemIndex GetFirst()
								   {
										   if (nextIter == null)
										   {
												   return LocalGetFirst();
										   }
										   else
										   {
												   ResItemIndex first = null;

												   first = LocalGetFirst();
												   if (first == null)
													   first = nextIter.GetFirst();
												   else
													   nextIter.GetFirst();

												   return first;
										   }
								   }

								   /// <summary>
								   /// Mirrors GetFirst from the end: both iterators move to their
								   /// last items, and the chained last is returned only when this
								   /// set is empty.
								   /// </summary>
								   public ResItemIndex GetLast()
								   {
										   if (nextIter == null)
										   {
												   return LocalGetLast();
										   }
										   else
										   {
												   ResItemIndex resid = null;
												   resid = LocalGetLast();
												   if (resid == null)
													   resid = nextIter.GetLast();
												   else
													   nextIter.GetLast();

												   return resid;
										   }
								   }

								   /// <summary>
								   /// Positions the chain at resid. Inner and Left start this set
								   /// at resid and move the chained iterator to its first (forward)
								   /// or last (backward) item that this set contains. Right does
								   /// the reverse, starting the chained iterator at resid and
								   /// moving this set's position to its first or last item
								   /// contained in it. The scan loops stop only when an item comes
								   /// back null, so every iterator has to hand back null once it
								   /// runs out.
								   /// </summary>
								   public bool StartAt(ref ResItemIndex resid, bool forward)
								   {
										   if (nextIter == null)
										   {
												   return LocalStartAt(ref resid);
										   }
										   else
										   {
												   switch (joinType)
												   {
														   //-------------------------
												   case ResSetJoinType.Inner:
														   //-------------------------
														   bool b1 = LocalStartAt(ref resid);
														   if (forward)
														   {
																   ResItemIndex resid1 = nextIter.GetFirst();
																   while ((resid1 != null) && (!LocalContains(resid1)))
																		   nextIter.NextItem(out resid1);
														   }
														   else
														   {
																   ResItemIndex resid2 = nextIter.GetLast();
																   while ((resid2 != null) && (!LocalContains(resid2)))
																		   nextIter.PrevItem(out resid2);
														   }
														   return b1;

												   //-----------
												   case ResSetJoinType.Left:
												   //-----------
														   bool b2 = LocalStartAt(ref resid);
														   if (forward)
														   {
																   ResItemIndex resid1 = nextIter.GetFirst();
																   while ((resid1 != null) && (!LocalContains(resid1)))
																		   nextIter.NextItem(out resid1);
														   }
														   else
														   {
																   ResItemIndex resid2 = nextIter.GetLast();
																   while ((resid2 != null) && (!LocalContains(resid2)))
																		   nextIter.PrevItem(out resid2);
														   }
														   return b2;

												   //------------
												   case ResSetJoinType.Right:
												   //------------
														   bool b3 = nextIter.StartAt(ref resid, forward);
														   if (forward)
														   {
																   ResItemIndex resid3 = this.LocalGetFirst();
																   while ((resid3 != null) && (!nextIter.Contains(resid3)))
																		   this.LocalNextItem(out resid3);
														   }
														   else
														   {
																   ResItemIndex resid4 = this.LocalGetLast();
																   while ((resid4 != null) && (!nextIter.Contains(resid4)))
																		   this.LocalPrevItem(out resid4);
														   }
														   return b3;

												   //------------
												   case ResSetJoinType.Outer:
												   //------------
														   ResItemIndex resid6 = resid.Clone();
														   return (LocalStartAt(ref resid) || nextIter.StartAt(ref resid6, forward));

												   //-----------------
												   case ResSetJoinType.ExceptFor:
												   //-----------------
														   return LocalStartAt(ref resid);

												   //-----------
												   default:
												   //-----------

														   throw new Exception("Join type uninitialized");
												   }
										   }
								   }

								   /// <summary>
								   /// Steps to the next item of the joined set and returns true
								   /// while one is found. Inner skips local items the chained set
								   /// lacks, Left takes every local item, Right takes local items
								   /// that the chained set also holds and then goes on with the
								   /// chained iterator once this set is exhausted, Outer takes
								   /// local items and then the chained ones, and ExceptFor skips
								   /// local items the chained set holds.
								   /// </summary>
								   public bool NextItem(out ResItemIndex resid)
								   {
										   if (nextIter == null)
										   {
												   return LocalNextItem(out resid);
										   }
										   else
										   {
												   switch (joinType)
												   {
														   //-------------------------
												   case ResSetJoinType.Inner:
														   //-------------------------
														   LocalNextItem(out resid);
														   while ((resid != null) && (!nextIter.Contains(resid)))
																   LocalNextItem(out resid);
														   return (resid != null);

												   //-----------
												   case ResSetJoinType.Left:
												   //-----------
														   LocalNextItem(out resid);
														   return (resid != null);

												   //------------
												   case ResSetJoinType.Right:
												   //------------
														   this.LocalNextItem(out resid);
														   while ((resid != null) && (!nextIter.Contains(resid)))
																   this.LocalNextItem(out resid);
														   if (resid == null)
															   nextIter.NextItem(out resid);
														   return (resid != null);

												   //------------
												   case ResSetJoinType.Outer:
												   //------------
														   LocalNextItem(out resid);
														   if (resid == null)
															   nextIter.NextItem(out resid);
														   return (resid != null);

												   //-----------------
												   case ResSetJoinType.ExceptFor:
												   //-----------------
														   LocalNextItem(out resid);
														   while ((resid != null) && (nextIter.Contains(resid)))
																   LocalNextItem(out resid);
														   return (resid != null);

												   //-----------
												   default:
												   //-----------

														   throw new Exception("Join type uninitialized");
												   }

										   }
								   }

								   /// <summary>
								   /// Steps backwards with the same rules as NextItem, reading the
								   /// chained iterator with PrevItem once this set is exhausted for
								   /// Right and Outer.
								   /// </summary>
								   public bool PrevItem(out ResItemIndex resid)
								   {
										   if (nextIter == null)
										   {
												   return LocalPrevItem(out resid);
										   }
										   else
										   {
												   switch (joinType)
												   {
														   //-------------------------
												   case ResSetJoinType.Inner:
														   //-------------------------
														   LocalPrevItem(out resid);
														   while ((resid != null) && (!nextIter.Contains(resid)))
																   LocalPrevItem(out resid);
														   return (resid != null);

												   //-----------
												   case ResSetJoinType.Left:
												   //-----------
														   LocalPrevItem(out resid);
														   return (resid != null);

												   //------------
												   case ResSetJoinType.Right:
												   //------------
														   LocalPrevItem(out resid);
														   while ((resid != null) && (!nextIter.Contains(resid)))
																   LocalPrevItem(out resid);
														   if (resid == null)
															   nextIter.PrevItem(out resid);
														   return (resid != null);

												   //------------
												   case ResSetJoinType.Outer:
												   //------------
														   LocalPrevItem(out resid);
														   if (resid == null)
															   nextIter.PrevItem(out resid);
														   return (resid != null);
			
												   //-----------------
												   case ResSetJoinType.ExceptFor:
												   //-----------------
														   LocalPrevItem(out resid);
														   while ((resid != null) && (nextIter.Contains(resid)))
																   LocalPrevItem(out resid);
														   return (resid != null);


												   //-----------
												   default:
												   //-----------

														   throw new Exception("Join type uninitialized");
												   }
										   }
								   }

								   /// <summary>
								   /// Tests membership in the joined set: both sets for Inner, this
								   /// set for Left, the chained set for Right, either set for
								   /// Outer, and this set but not the chained one for ExceptFor.
								   /// </summary>
								   public bool Contains(ResItemIndex resid)
								   {
										   if (nextIter == null)
										   {
												   return LocalContains(resid);
										   }
										   else
										   {
												   switch (joinType)
												   {
														   //-------------------------
												   case ResSetJoinType.Inner:
														   //-------------------------
														   return (LocalContains(resid) && nextIter.Contains(resid));

												   //-----------
												   case ResSetJoinType.Left:
												   //-----------
														   return (LocalContains(resid));

												   //------------
												   case ResSetJoinType.Right:
												   //------------
														   return (nextIter.Contains(resid));

												   //------------
												   case ResSetJoinType.Outer:
												   //------------
														   return (LocalContains(resid) || nextIter.Contains(resid));

												   //-----------------
												   case ResSetJoinType.ExceptFor:
												   //-----------------
														   return (LocalContains(resid) && !nextIter.Contains(resid));

												   //-----------
												   default:
												   //-----------

														   throw new Exception("Join type uninitialized");
												   }

										   }
								   }

								   /// <summary>
								   /// Walks the whole joined set with GetFirst and NextItem, so the
								   /// count follows the join rules, and then calls GetFirst again
								   /// so the position ends at the start, not at the end. An empty
								   /// set returns 0 after a single GetFirst.
								   /// </summary>
								   public virtual long Count()
								   {
										   int count = 0;
										   if (this.GetFirst() == null)
										   {
												   return count;
										   }
										   else
										   {
												   ResItemIndex resid;
												   count += 1;

												   while (NextItem(out resid))
												   {
														   count += 1;
												   }
												   this.GetFirst();

												   return count;
										   }
								   }

								   /// <summary>
								   /// Stores the iterator and join type on this instance and
								   /// returns the argument, so a.Join(b, Inner).Join(c, Left) joins
								   /// b with c and a with b; a None join drops the chained
								   /// iterator.
								   /// </summary>
								   public IResEnum Join(IResEnum next, ResSetJoinType JoinType)
								   {
										   if (JoinType == ResSetJoinType.None)
										   {
												   nextIter = null;
										   }
										   else
										   {
												   nextIter = next;
										   }
										   joinType = JoinType;

										   return next;
								   }

								   public IResEnum Next()
								   {
										   return nextIter;
								   }

				/// <summary>
				/// Reads two hex digits per byte, so the string needs an even count of digits, e.g.
				/// "0aff" gives {0x0A, 0xFF}.
				/// </summary>
				public static void HexDecode(string Str, out byte[] byteVal)
				{
						byteVal = new byte[Str.Length/2];

						for (int i=0;i<Str.Length;i+=2)
						{
								string val = Str.Substring(i, 2);
								byteVal[i/2] = (byte)int.Parse(val, NumberStyles.HexNumber);
						}
				}

				public static string HexEncode(byte[] buf)
				{
						return HexEncode(buf, 0, buf.Length);
				}

				/// <summary>
				/// The end index is inclusive and the loop also stops at the buffer's length, so
				/// passing buf.Length encodes the whole buffer. Each byte is written as two
				/// lowercase digits, with a leading zero added to values below 0x10.
				/// </summary>
				public static string HexEncode(byte[] buf, int start, int end)
				{
                	string l = "";
                	
								for (int i=start;i<buf.Length && i <= end; i++)
                	{
        						string k = buf[i].ToString("x");
							  if (k.Length == 1)
        					     k = "0" + k;
								         l += k;
                }

								return l;
				}
		}
}
