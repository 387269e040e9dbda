/*
 * Defines the serializable records for string resources, site users, projects and messages, plus
 * Utils helpers for text IDs, hex and byte packing. ResStrItemBase and ResOptStrItem store text in
 * encoded form whenever an Encoder is attached: Text encodes and decodes through RawText, and
 * RawText raises Modified only on a real change. ResStrItem adds a seed flag and a set of
 * alternative texts, and IsModified picks the one item that needs saving. Most other classes
 * implement CompareTo so that ArrayList.Sort or Array.Sort can order them for display. Utils turns
 * text into a 32-character lowercase hex MD5 ID of its UTF-8 bytes and packs ints as four
 * little-endian bytes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Caching;

using GarreLix.Resources.Encoders;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GarreLix.Resources.Shared
{
[Serializable]
public class ResStrItemBase : ResItemBase
{
/// <summary>
/// Holds the stored form of the text, which is encoded while an Encoder is attached and plain
/// otherwise.
/// </summary>
public string _text = "" ;
private string _ctype = "text/plain" ;

/// <summary>
/// Attaching the first non-null encoder to an item with non-empty text encodes the existing _text
/// in place with the current AccessKey. Stored text therefore always matches the encoder. Swapping
/// one encoder for another does not re-encode, and setting null does not decode. Neither path
/// touches Modified.
/// </summary>
[SoapIgnore]
[XmlIgnore]
public override IForwardChain Encoder
{
	 get { return base.Encoder; }
	 set 
	 { 
		if (value != null && Encoder == null && ! string.IsNullOrEmpty (_text))
		{
			string enc ;
			if (! value.Encode (AccessKey , _text , out enc) )
			{
				// On encoder failure the text is replaced by this fixed placeholder, so the
				// original content is lost from this item.
				_text = "Text encoding failed ... " ;
			}
			else
			{
				_text = enc ;
			}
		}

		base.Encoder = value ; 
	 }
}
	  
/// <summary>
/// Gives the stored, possibly encoded, text without decoding. Reading it stamps LastAccess.
/// </summary>
[XmlIgnore]
[SoapIgnore]
public string RawText
{
    get 
	{	
		LastAccess = DateTime.UtcNow ;
		return _text ; 
	}
    // The setter compares the strings character by character (ordinal) and raises Modified only if
    // they differ, including a null versus non-null change. It never clears Modified, so once an
    // item is flagged every later assignment is stored.
    set 
	{   
		if ( _text != null && value != null )
		{
			if ( _text.Length != value.Length )
				 Modified = true;
			else
			{
				for( int i = 0 ; i < _text.Length ; i ++ )
				{
					if ( _text [i] != value[i] )
					{
						Modified = true ;
						break ;
					}
				}
			}
		} 
		else if ( _text != null || value != null )
		  Modified = true ;
		
		// An unchanged value on an unflagged item is not written, which keeps a repeated identical
		// save from flagging the item.
		if ( Modified )
		     _text = value ; 
	}
}

/// <summary>
/// Gives decoded text when a Decoder is present and the stored text is non-empty. If decoding
/// fails, the stored (still encoded) text is returned instead of an error.
/// </summary>
[XmlIgnore]
[SoapIgnore]
public string Text
{
    get 
	{ 
		if ( Decoder == null || string.IsNullOrEmpty (RawText) )
		   return RawText ;

		string dTxt ;
		if ( ! Decoder.Decode (AccessKey , RawText , out dTxt) )
		   return RawText ;

		return dTxt ;
	}
    set
	{ 
		// Null or empty values bypass the encoder and go straight to RawText. Otherwise the value
		// is encoded with AccessKey first, so _text never holds plain text while an Encoder is
		// set.
		if ( Encoder == null || string.IsNullOrEmpty (value) )
		{
		   RawText = value ; 
		   return ;
		}
		
		string eTxt ;
		if ( ! Encoder.Encode (AccessKey , value , out eTxt) )
		{
			// Encoding failure stores the placeholder through RawText, so the item is also marked
			// Modified.
			RawText = "Text encoding failed ... " ;
			return ;
		}
		
		RawText = eTxt ; 
	}
}

/// <summary>
/// ContentTypeChanged is raised only when the new value differs from the current one. Assigning the
/// same type leaves the flag as it was.
/// </summary>
public override string ContentType
{
	 get { return _ctype ; }
	 set 
	 { 
		if ( _ctype != value )
		{
		    _ctype = value ;
		    ContentTypeChanged = true ;
		}
	 }
}

public override ResItemBase CreateInstance ()
{
	   return new ResStrItemBase () ;
}

public void InitText (string txt)
{
	 _text = txt ;
}

public override void SetData ( ResItemBase itm )
{
	 _text = (itm as ResStrItemBase).RawText ;
}

/// <summary>
/// Converts the item back to plain text, but only when a Decoder exists. If only an Encoder is set,
/// nothing happens.
/// </summary>
public override void ResetEncodings ()
{
	if ( Decoder != null)
	{
	    // This decode must run before Decoder is cleared, because Text needs both Decoder and
	    // AccessKey.
	    _text = Text;
		// Setting Encoder to null passes through the override without re-encoding, because its
		// encode branch requires a non-null value.
		Encoder = null ;
		Decoder = null ;
		AccessKey = null ;
	}
}

}

[Serializable]
public class ResOptStrItem : ResOptItemBase
{
public string _text = "" ;
private string _ctype = "text/plain" ;

/// <summary>
/// Follows the same rules as ResStrItemBase.Encoder: the first attached encoder encodes existing
/// non-empty text in place.
/// </summary>
[SoapIgnore]
[XmlIgnore]
public override IForwardChain Encoder
{
	 get { return base.Encoder; }
	 set 
	 { 
		if (value != null && Encoder == null && ! string.IsNullOrEmpty (_text))
		{
			string enc ;
			if (! value.Encode (AccessKey , _text , out enc) )
			{
				_text = "Text encoding failed ... " ;
			}
			else
			{
				_text = enc ;
			}
		}

		base.Encoder = value ; 
	 }
}
	  
/// <summary>
/// Uses the same ordinal change detection as ResStrItemBase.RawText: Modified is raised on a real
/// difference and never cleared here.
/// </summary>
[SoapIgnore]
[XmlIgnore]
public string RawText
{
    get 
	{	
		LastAccess = DateTime.UtcNow ;
		return _text ; 
	}
    set 
	{   
		if ( _text != null && value != null )
		{
			if ( _text.Length != value.Length )
				 Modified = true;
			else
			{
				for( int i = 0 ; i < _text.Length ; i ++ )
				{
					if ( _text [i] != value[i] )
					{
						Modified = true ;
						break ;
					}
				}
			}
		} 
		else if ( _text != null || value != null )
		  Modified = true ;
		
		if ( Modified )
		     _text = value ; 
	}
}

/// <summary>
/// Decodes and encodes exactly as ResStrItemBase.Text does, including returning the raw text when
/// decoding fails.
/// </summary>
[XmlIgnore]
[SoapIgnore]
public string Text
{
    get 
	{ 
		if ( Decoder == null || string.IsNullOrEmpty (RawText) )
		   return RawText ;

		string dTxt ;
		if ( ! Decoder.Decode (AccessKey , RawText , out dTxt) )
		   return RawText ;

		return dTxt ;
	}
    set
	{ 
		if ( Encoder == null || string.IsNullOrEmpty (value) )
		{
		   RawText = value ; 
		   return ;
		}
		
		string eTxt ;
		if ( ! Encoder.Encode (AccessKey , value , out eTxt) )
		{
			RawText = "Text encoding failed ... " ;
			return ;
		}
		
		RawText = eTxt ; 
	}
}

/// <summary>
/// Unlike ResStrItemBase, this setter does not track ContentTypeChanged.
/// </summary>
public override string ContentType
{
	 get { return _ctype ; }
	 set { _ctype = value ; }
}

public void InitText (string txt)
{
	 _text = txt ;
}

public override ResItemBase CreateInstance ()
{
	   return new ResOptStrItem () ;
}

public override void SetData ( ResItemBase itm )
{
	 _text = (itm as ResStrItemBase).RawText ;
}

	/// <summary>
	/// Decodes the stored text into plain form and then detaches Encoder, Decoder and AccessKey, in
	/// that order.
	/// </summary>
	public override void ResetEncodings ()
	{
		if ( Decoder != null)
		{
			_text = Text;
			Encoder = null ;
			Decoder = null ;
			AccessKey = null ;
		}
	}

}

[Serializable]
public class ResStrItem : ResStrItemBase, IComparable
{
/// <summary>
/// A seed item is treated as having no alternatives: Contenders returns an empty array and ignores
/// assignments while Seed is true.
/// </summary>
public bool Seed ;
public ResOptStrItem[] _contenders ;

/// <summary>
/// Because a seed returns a new empty array rather than null, callers can iterate it without a null
/// check. Non-seed items may still return null.
/// </summary>
public ResOptStrItem[] Contenders
{
     get
     {
        if ( Seed )
             return new ResOptStrItem [0] ;

		 return _contenders ; 
     }
     set
     {
        if ( ! Seed )
           _contenders = value ; 
     }
}

/// <summary>
/// Orders seed items before non-seed ones, then by ID, then by LocID ascending, then by decoded
/// Text. A null or foreign object always sorts this item first (-1).
/// </summary>
public int CompareTo (object obj)
{
	 ResStrItem itm = obj as ResStrItem ;
	 if ( itm == null )
	      return -1 ;

	 if ( Seed && ! itm.Seed )
	      return -1 ;

	 if ( ! Seed && itm.Seed )
	      return 1 ;

	 if ( ID == itm.ID )
	 {
		 // Example: LocID 5 against LocID 2 gives 3, so the item with 2 comes first.
		 if ( LocID != itm.LocID )
		      return LocID - itm.LocID ;

		 return string.Compare (Text , itm.Text) ;
	 }
	 else
	     return string.Compare (ID , itm.ID) ;
}

/// <summary>
/// Reports what must be saved. A modified item returns itself. Otherwise the first modified
/// contender is returned, wrapped as a new non-seed ResStrItem. Only the first such contender is
/// reported per call.
/// </summary>
public bool IsModified (out ResStrItem Changed)
{
	   if ( Modified )
	   {
	      Changed = this ;
		  return true ;
	   }
	   // For a seed item Contenders is empty, so only the item's own Modified flag counts.
	   if ( Contenders != null )
	   {
         foreach ( ResOptStrItem itm in Contenders )
			  if ( itm.Modified )
			  {
			     // The wrapper takes identity (ID, LocID, Culture, project, context) from this
			     // item and content (type, decoded text, note) from the contender. Modified is set
			     // before Text, so the wrapper is flagged even if the text is empty.
			     ResStrItem modItm = new ResStrItem () ;
			     modItm.ID = ID ;
			     modItm.LocID = LocID ;
			     modItm.Culture = Culture ;
				 modItm.Editable = true ;
				 modItm.Modified = true ;
				 modItm.ProjectID = ProjectID ;
				 modItm.ContextID = ContextID ;
				 modItm.Seed = false ;
				 modItm.ContentType = itm.ContentType ;
				 modItm.Text = itm.Text ;
				 modItm.Note = itm.Note ;
				 Changed = modItm ;
				 return true ;
			  }
	  }

	  Changed = null ;
	  return false ;
}

}


[Serializable]
public class ScoreInfo : IComparable
{
public int ID ;

public string Category ;

public decimal Weight ;

public int Count ;

/// <summary>
/// Sorts by Weight descending, then Count descending, then Category.
/// </summary>
public int CompareTo (object obj)
{
	ScoreInfo inf = obj as ScoreInfo ;
		if ( Weight > inf.Weight )
			return -1 ;
		if ( Weight < inf.Weight )
			return 1 ;

		if ( Count != inf.Count )
			return inf.Count - Count ;

		return string.Compare (Category , inf.Category) ;
}

/// <summary>
/// Expects comma-separated entries of the form id:category:weight:count. Example: "1:A:2.5:3,
/// 2:B:2.5:7" yields B before A, because the weights tie and 7 &gt; 3. Blank entries are skipped.
/// An entry with fewer than four parts, or an unparsable number, throws. Weight uses the current
/// culture's decimal separator.
/// </summary>
public static ScoreInfo[] Parse (string scoreInfo)
{
	ScoreInfo[] infs ;
	string[] infStrs = scoreInfo.Split (',') ;

	ArrayList infList = new ArrayList () ;

	foreach ( string inf in infStrs )
	{
		if ( inf.Trim () == "" )
			continue ;

		string[] subInf = inf.Split (':') ;
		ScoreInfo scInf = new ScoreInfo () ;
		scInf.ID = int.Parse (subInf[0]) ;
		scInf.Category = subInf[1].Trim () ;
		scInf.Weight = decimal.Parse (subInf[2].Trim ()) ;
		scInf.Count = int.Parse (subInf[3].Trim ()) ;

		infList.Add (scInf) ;
	}

	  // ArrayList.Sort relies on CompareTo above, so the returned array is already ordered by
	  // weight.
	  infList.Sort () ;
	  infs = (ScoreInfo[]) infList.ToArray ( typeof (ScoreInfo) ) ;

	  return infs ;

}

}


   //-----------------------------------------------
   public class TextResBaseDefs
   {
       public const string UNI_STRING_RES_MACRO = "Get_UNI_STR_RES" ;
   }
   //-----------------------------------------------
   public class match_str
   {
   public string str ;
   public string oldstr ;
   public int ipos ;

   public string start = "";
   public string end = "" ;
   public bool global = true ;
   }

	public class KeyVal : IComparable
	{
	  public string Key ;
	  public ResStrItem Value ;

		/// <summary>
		/// Entries with non-empty text sort before empty ones. Two empty entries are equal.
		/// </summary>
		public int CompareTo (object obj)
		{
			KeyVal o = (KeyVal) obj ;

			if ( string.IsNullOrEmpty (Value.Text) && ! string.IsNullOrEmpty (o.Value.Text) )
				return 1 ;
			if ( ! string.IsNullOrEmpty (Value.Text) && string.IsNullOrEmpty (o.Value.Text) )
				return -1 ;
			if ( string.IsNullOrEmpty (Value.Text) && string.IsNullOrEmpty (o.Value.Text) )
				return 0 ;

			// Compares case-insensitively with every '&' removed, so "&Open" and "open" compare as
			// equal.
			return string.Compare (Value.Text.Replace("&", "") , o.Value.Text.Replace("&", "") , true) ;
		}
	}

	/// <summary>
	/// Orders KeyVal entries by Key only, as an alternative to the text ordering in
	/// KeyVal.CompareTo.
	/// </summary>
	public class KeyComp : IComparer
	{
		public int Compare (object a , object b)
		{
			  KeyVal o_a = a as KeyVal ;
			  KeyVal o_b = b as KeyVal ;
			  return string.Compare (o_a.Key , o_b.Key) ;
		}
	}

[Serializable]
public class SiteUser : IComparable
{
/// <summary>
/// Starts at -1 until an ID is assigned.
/// </summary>
private	long _id = -1 ;
private string _name ;
private string _uname ;
private string[] _emails ;
public string GID ;
public string LocID ;
public string Email ;

	[Description("The site id of the user. Provide an existing one to identify the user.")]
	public long ID
	{
		get { return _id ; }
		set { _id = value ; }
	}
	
	[Description("The name of the user.")]
	[ReadOnly(true)]
	public string Name
	{
		get { return _name ; }
		set { _name = value ; }
	}
	
	[Description("The site user name of the user.")]
	[ReadOnly(true)]
	public string UserName
	{
		get { return _uname ; }
		set { _uname = value ; }
	}

	[Description("A collection of registered e-mail addresses for the user.")]
	[ReadOnly(true)]
	public string[] Emails
	{
		get { return _emails ; }
		set { _emails = value ; }
	}
	
	/// <summary>
	/// Orders users by Name, using culture-sensitive string comparison.
	/// </summary>
	public int CompareTo (object obj)
	{
		SiteUser su = obj as SiteUser ;
		return string.Compare(Name , su.Name) ;
	}

	public override string ToString ()
	{
		return _name ;
	}
}

[Serializable]
public class ProjPeer : IComparable
{
public bool IsAdmin ;
public SiteUser User ;
public long[] Projects ;  
public DateTime LoginAt ;
public bool Online ;
public bool IsBusy ;
public bool IsAway ;
public string ExternIP = "" ;
public string Message = "" ;

	   /// <summary>
	   /// Online peers come first. Peers with the same online state are ordered by their user's
	   /// Name.
	   /// </summary>
	   public int CompareTo (object obj)
	{
        ProjPeer p = obj as ProjPeer ;
		if ( Online == p.Online )
		    return User.CompareTo (p.User) ;

		if ( Online )
		     return -1 ;

		return 1 ;
	}
}

[Serializable]
public class MessageSender
{
public long MsgID ;
public SiteUser Sender ;
}

[Serializable]
public class Originators : SiteUser
{
public long FamilyID = -1 ;

public Originators () : base()
{}

	/// <summary>
	/// Copies the identity and contact fields from an existing user and starts with FamilyID at -1.
	/// </summary>
	public Originators (SiteUser user) : base ()
	{
		Email = user.Email ;
		Emails = user.Emails;
		GID = user.GID;
		ID = user.ID;
		LocID = user.LocID;
		Name = user.Name ;
		UserName = user.UserName ;
		FamilyID = -1 ;
	}
}

[Serializable]
public class ProjectInfo : IComparable
{
private	long _id = -1 ;
private string _name ;
private SiteUser _admin ;
public long GroupID ;
public long CurrLeafID ;
public int ContextLevel ; 
public string Details = "" ;
public bool InMainPath = true ; 

private SiteUser[] _mods ;
public ProjectMessage[] PubMessages ;
public UserMessage[] PeerMessages ;
public UserMessage[] SentMessages ;

public bool Selected = false ;
public bool Changed = false ;

	[Description("The site ID of the project.")]
	[ReadOnly(true)]
	public long ID
	{
		get { return _id ; }
		set { _id = value ; }
	}

	[Description("The name of the project.")]
	public string Name
	{
		get { return _name ; }
		set { _name = value ; }
	}
	
	[Description("The active administrator for the project.")]
	[ReadOnly(true)]
	[TypeConverter (typeof(ExpandableObjectConverter))]
	public SiteUser Admin
	{
		get { return _admin ; }
		set { _admin = value ; }
	}
	
	[Description("A collection of moderators for the project.")]
	public SiteUser[] Moderators
	{
		get { return _mods ; }
		set { _mods = value ; }
	}
	
	
	
	/// <summary>
	/// Projects in the main path come first. Within the same path flag, projects in different
	/// groups are ordered by CurrLeafID ascending. When the leaf is equal, the higher ContextLevel
	/// comes first. Projects in the same group put selected ones first, then sort by Name.
	/// </summary>
	public int CompareTo (object obj)
	{
        ProjectInfo inf = obj as ProjectInfo ;

		if ( InMainPath == inf.InMainPath )
		{
			if ( GroupID != inf.GroupID )
			{
				// Example: ContextLevel 3 against 1 gives 1 - 3 = -2, so the level-3 project sorts
				// first.
				if ( CurrLeafID == inf.CurrLeafID )
				   return inf.ContextLevel - ContextLevel ;
				
				return (int)(CurrLeafID - inf.CurrLeafID) ;
			}
		
			if ( Selected == inf.Selected )
				return string.Compare (Name , inf.Name) ;
			
			if ( Selected )
				return -1 ;
			
			return 1 ;
		}
		else if ( InMainPath )
			return -1 ;

		return 1 ;
	}

	public override string ToString ()
	{
		return _name ;
	}

}


	[Serializable]
	public class ResPageFrame
	{
	public bool UserSeq ;
	  public byte[] lowid;
	  public byte[] highid;
	  public string lSeqNum;
	  public string hSeqNum;
	  public string name = "" ;
	}

	[Serializable]
	public class DBResPageFrame : IComparable
	{
	  public int locid ;
	  public string LowID;
	  public string HighID;
	  public bool UserSeq;
	  public int Num ;

		/// <summary>
		/// Orders frames by Num ascending.
		/// </summary>
		public int CompareTo (Object obj)
		{
		   DBResPageFrame frm = obj as DBResPageFrame ;
		   return Num - frm.Num ;
		}
	}

[Serializable]
public class TextMonitor : IComparable
	{
	public string GUID ;
	public int LocID ;
	public SiteUser Author ;
	public string LangName = "";
	public string LeadingText = "";
	public long ArchiveKey ;
	public DateTime SetDate ;

		/// <summary>
		/// Orders monitors by GUID. With the same GUID and LocID they are ordered by Author name;
		/// with different LocIDs, by LangName.
		/// </summary>
		public int CompareTo (Object obj)
		{
		   TextMonitor mon = obj as TextMonitor ;

		   if ( GUID == mon.GUID )
		   {
               if ( LocID == mon.LocID )
				   return Author.CompareTo (mon.Author) ;

			   return string.Compare (LangName , mon.LangName) ;
		   }

		   return string.Compare (GUID , mon.GUID) ;
		}
	
	}

	[Serializable]
	public class TextComment : IComparable
	{
	public SiteUser Writer ;
	public string CmtText = "";
	public long ContextID = -1 ;
	public bool IsAuthor ;
	public bool Voter ;
	public DateTime Created ;
	public DateTime Modified;

		/// <summary>
		/// Comments flagged IsAuthor come first, then the rest ordered by the writer's name.
		/// </summary>
		public int CompareTo (Object obj)
		{
		   TextComment mon = obj as TextComment ;

		   if ( IsAuthor && ! mon.IsAuthor )
	              return -1 ;

		   if ( ! IsAuthor && mon.IsAuthor )
	              return 1 ;

		   return Writer.CompareTo (mon.Writer) ;
		}
	
	}

 [Serializable]
 public class DBMessages : IComparable
 {
	public string ResID = "" ;
	public string Warning = "" ;
	public string Error = "" ;

	/// <summary>
	/// Only ResID takes part, so entries with the same ResID compare equal whatever their Warning
	/// or Error text.
	/// </summary>
	public int CompareTo (object obj)
	{
		DBMessages msg = obj as DBMessages ;
		 
		if ( ResID != msg.ResID )
		     return string.Compare (ResID , msg.ResID) ;

		  return 0 ;
	}

 }

[Serializable]
public class ProjectMessage : IComparable , ISiteMessage
{
private long _id ;
private DateTime _date ;
private SiteUser _sender ;
private string _subj;
private string _msg;
public bool Remote = true ;
public bool Targeted;
public long ProjectID;
public long DependOnID = -1 ;

	[ReadOnly (true)]
	public long MsgID
	{
		get { return _id ; }
		set { _id = value ; }
	}
	
	[ReadOnly (true)]
	public DateTime Date
	{
		get { return _date ; }
		set { _date = value ; }
	}
	
	[ReadOnly (true)]
	public SiteUser Sender
	{
		get { return _sender ; }
		set { _sender = value ; }
	}
	
	[ReadOnly (true)]
	public string Subject
	{
		get { return _subj ; }
		set { _subj = value ; }
	}
	
	[ReadOnly (true)]
	public string Message
	{
		get { return _msg ; }
		set { _msg = value ; }
	}

	/// <summary>
	/// Subtracts this ID from the other, so a larger MsgID sorts first.
	/// </summary>
	public int CompareTo (object obj)
	{
		ProjectMessage pm = obj as ProjectMessage ;
		
		return (int) (pm.MsgID - MsgID) ;
	}

	/// <summary>
	/// Builds a UserMessage with no originator or receiver. It carries over ID, sender, project,
	/// remote flag, subject, body and dependency. Date and Targeted are not copied.
	/// </summary>
	public UserMessage Mutate ()
	{
         UserMessage msg = new UserMessage () ;
		 msg.MsgID = MsgID ;
		 msg.Originator = null ;
         msg.Sender = Sender ;
		 msg.ProjectID = ProjectID;
		 msg.Receiver = null ;
		 msg.Remote = Remote ;
		 msg.Subject = Subject ;
		 msg.Message = Message ;
		 msg.DependOnID = DependOnID ;

		 return msg ;
	}

}

[Serializable]
public class UserDupMessage : IComparable , ISiteMessage
{
private SiteUser _sender ;
private string _msg;
private DateTime _date ;

public bool SubjSec;
public bool MsgSec;
public bool IsUrgent = false;

	/// <summary>
	/// Duplicates have no identity of their own: MsgID is fixed at -1 and Subject at empty, and the
	/// setters discard values. As a result CompareTo treats all duplicates as equal.
	/// </summary>
	public long MsgID
	{
		get { return -1 ; }
		set { }
	}
	
	public string Subject
	{
		get { return "" ; }
		set { }
	}
	
	public SiteUser Sender
	{
		get { return _sender ; }
		set { _sender = value ; }
	}
	
	public virtual string Message
	{
		get { return _msg ; }
		set { _msg = value ; }
	}

	public DateTime Date
	{
		get { return _date ; }
		set { _date = value ; }
	}

	public int CompareTo (object obj)
	{
		UserDupMessage pm = obj as UserDupMessage ;
		
		return (int) (pm.MsgID - MsgID) ;
	}

}

[Serializable]
public class UserMessage : IComparable , ISiteMessage
{
private long _id ;
private Originators _originator ;
private SiteUser _sender ;
private SiteUser _receiver ;
public int Hops ;
private DateTime _date ;
private string _subj;
private string _msg;
public MessageTopic Topic ;
public bool Remote = true ;
public bool KeepRemote = true ;
public long DependOnID = -1 ;

private MessageFolder _folder ;

public bool SubjSec;
public bool MsgSec;
public bool IsUrgent = false;
public bool UseEmail;

public bool Removed;
public int ReadCount;

public MessageSender[] ForwardChain ;
public UserDupMessage[] Duplicates ;

public long ProjectID = -1 ;
public long TopicID = -1 ;
public long FolderID = -1 ;

	[ReadOnly (true)]
	public long MsgID
	{
		get { return _id ; }
		set { _id = value ; }
	}
	
	[ReadOnly (true)]
	public Originators Originator
	{
		get { return _originator ; }
		set { _originator = value ; }
	}
	
	[ReadOnly (true)]
	public SiteUser Sender
	{
		get { return _sender ; }
		set { _sender = value ; }
	}
	
	[ReadOnly (true)]
	public SiteUser Receiver
	{
		get { return _receiver ; }
		set { _receiver = value ; }
	}
	
	[ReadOnly (true)]
	[Description("The date the message sent.")]
	public DateTime Date
	{
		get { return _date ; }
		set { _date = value ; }
	}
	
	[ReadOnly (true)]
	[Description("The subject of the message.")]
	public string Subject
	{
		get { return _subj ; }
		set { _subj = value ; }
	}
	
	[ReadOnly (true)]
	public string Message
	{
		get { return _msg ; }
		set { _msg = value ; }
	}

	/// <summary>
	/// Setting a folder also sets Topic. The root folder's topic is preferred, then the folder's
	/// own topic, then the nearest ancestor that has one. If none is found, or the folder is null,
	/// Topic keeps its previous value.
	/// </summary>
	public MessageFolder Folder
	{
		get { return _folder ; }
		set { _folder = value ;

		      if ( _folder != null )
			  {
				 if ( _folder.Root != null && _folder.Root.Topic != null )
				 {
				     Topic = _folder.Root.Topic ;
			         return ;
				 }

				 if ( _folder.Topic != null )
				 {
				     Topic = _folder.Topic ;
			         return ;
				 }

				 // Climbs Parent links until a folder with a topic appears or the chain ends.
				 MessageFolder par = _folder.Parent ;
				 while ( par != null && par.Topic == null )
					 par = par.Parent ;
				 
				 if ( par != null && par.Topic != null )
				     Topic = par.Topic ;
			   }
		 }
	}

	/// <summary>
	/// Orders larger MsgIDs first, as ProjectMessage does.
	/// </summary>
	public int CompareTo (object obj)
	{
		UserMessage pm = obj as UserMessage ;
		
		return (int) (pm.MsgID - MsgID) ;
	}

	public override string ToString ()
	{
	   return "From: " + Sender.Name ;
	}

	/// <summary>
	/// Builds CRLF-terminated "Name: value" header lines. Sender and Receiver must be non-null.
	/// Date is written in local time using the current culture's format. Folder lines are written
	/// only when Topic is set.
	/// </summary>
	public virtual string GetHeader (string path_sep)
	{
		   string Str = "Sender: " + Sender.Email + "\r\n" ;
		   Str += "Receiver: " + Receiver.Email + "\r\n" ;
		   Str += "Date: " + Date.ToLocalTime().ToString() + "\r\n" ;

		   if ( Topic != null )
		   {
			  string TopLbl = Topic.Name ;
			  MessageTopic par = Topic.ParentTopic ;
			  long RouteID = -1 ;

			  // Prefixes each ancestor's name to the label and takes RouteID from the topmost
			  // ancestor. Example: topic C under B under root A with RouteID 7 and separator "/"
			  // gives "Topic: A/B/C" and "RouteID: 7". A topic with no parent reports RouteID -1.
			  while ( par != null )
			  {
			      TopLbl = par.Name + path_sep + TopLbl ;
		          if ( par.ParentTopic == null )
				  {
				      RouteID = par.RouteID ;
					  break ;
				  }

				  par = par.ParentTopic ;
			  }

			  Str += "RouteID: " + RouteID + "\r\n" ;
			  Str += "Topic: " + TopLbl + "\r\n" ;

		      // Builds the folder path the same way, from the root folder down to this one.
		      if ( Folder != null )
			  {
				 string FldLbl = Folder.Name ;
			     MessageFolder fpar = Folder.Parent ;

			     while ( fpar != null )
			     {
			        FldLbl = fpar.Name + path_sep + FldLbl ;
				    fpar = fpar.Parent ;
			     }
			  
			     Str += "Folder: " + FldLbl + "\r\n" ;
			  }
		   }
		   else
		   {
		      // Without a resolved topic, only the stored TopicID is reported and the topic name
		      // is "na".
		      Str += "TopicID: " + TopicID + "\r\n" ;
		      Str += "Topic: na\r\n" ;
		   }

		   return Str ;
	}
}

[Serializable]
public class UserMessageTree
{
private Originators _originator ;
public string Subject ;
public UserMessageNode[] Entry ;

	[ReadOnly (true)]
	public Originators Originator
	{
		get { return _originator ; }
		set { _originator = value ; }
	}
}

[Serializable]
public class UserMessageNode : UserMessage
{
	/// <summary>
	/// Starts as an empty array rather than null, so walking a reply tree needs no null check on
	/// leaves.
	/// </summary>
	public UserMessageNode[] NextOnes = new UserMessageNode[0] ;
}

public class VoterCateg
{
public int ID = -1 ;
public string Name = "General" ;
public decimal Weight = 1m ;
}

public class LoginStatus
{
    /// <summary>
    /// True only when Err is exactly the empty string. A null Err counts as a failure.
    /// </summary>
    public bool Suc
	{
		  get { return Err == "" ; }
	}

	public string Err = "" ;

	public bool DeActivate ;
	public SiteUser Me ;
	public VoterCateg vCateg ;

	public string Context = "" ;
	public long ContextID = -1 ;
	public string Roles = "" ;

	public OnlineStatus status ;

	public long[] ContextSubscriptions ;
	public long[] MsgTopics ;
	public long[] projectIDs;
}

[Serializable]
public class OnlineStatus
{
	public bool Busy ;
	public bool Away ;
	public string ExternIP ;
	public string Message = "" ;
	public int[] UDPPorts ;
	public int[] TCPPorts ;
}

	public class MatchingBlock : IComparable
	{
	public string ID ;
	public int Index ;
	public int Length ;
	public string match ;

		/// <summary>
		/// Orders blocks by their start Index ascending.
		/// </summary>
		public int CompareTo (Object obj)
		{
		   MatchingBlock block = (MatchingBlock) obj ;

		   return this.Index - block.Index ; 
		}
	}

	//-----------------------------------------
	public class Utils
	{
        /// <summary>
        /// Matches runs of two or more whitespace characters, or a literal backslash followed by t.
        /// NormalizeText replaces each match with one space before it processes escapes.
        /// </summary>
        static Regex reg_sp = new Regex ( @"(?xs-m)(?:\s{2,}|\\t)");


		/// <summary>
		/// Hashes the text exactly as given, with no trimming or normalizing, so whitespace
		/// differences give different IDs.
		/// </summary>
		public static string GetTextID (string textfract)
		{
			byte[] buf = Encoding.UTF8.GetBytes (textfract) ;
			byte[] idbuf ;
			return GetBinaryID (buf , out idbuf) ;
		}
		
		public static string GetRawTextID (string textfract , out byte[] idbuf)
		{
		    byte[] buf = Encoding.UTF8.GetBytes (textfract) ;
			return GetBinaryID (buf , out idbuf) ;
		}
		
		/// <summary>
		/// Trims spaces and tabs and normalizes whitespace and escapes, then writes the result back
		/// through ref. The caller therefore holds exactly the text the ID was computed from, and
		/// inputs differing only in whitespace runs share an ID.
		/// </summary>
		public static string GetTextID (ref string textfract , out byte[] idbuf)
		{
		    textfract = textfract.Trim (new char[] { ' ' , '\t' } ) ;
		    textfract = NormalizeText (textfract) ;

			byte[] buf = Encoding.UTF8.GetBytes (textfract) ;
			return GetBinaryID (buf , out idbuf) ;
		}
		
		/// <summary>
		/// Hashes the bytes with MD5 into 16 bytes, returned in idbuf, and returns them as 32
		/// lowercase hex characters.
		/// </summary>
		public static string GetBinaryID (byte[] buf , out byte[] idbuf)
		{
			idbuf = new MD5CryptoServiceProvider ().ComputeHash (buf) ;
			string txt = HexEncode (idbuf) ;
			return txt ;
		}

		/// <summary>
		/// Turns backslash escapes written as two characters into the real characters, working left
		/// to right on the whitespace-collapsed text.
		/// </summary>
		protected static string NormalizeText (string txt)
		{
			string NormTxt = reg_sp.Replace (txt , " ") ;

		    int i = NormTxt.IndexOf ('\\');
		    int newLnGam = 0 ;
		
		    // A backslash in the last position has nothing after it, so the loop stops and leaves
		    // it as is.
		    while ( i != -1 && i < NormTxt.Length - 1 )
		    {
		         char ch = NormTxt[ i + 1]; 
		         string rep = "" ;
		         switch (ch)
		         {
		           // Counts a pending \r so that a following \n completes the pair instead of
		           // adding its own \r.
		           case 'r' : rep = "\r" ;
							  newLnGam++ ;
							  break;

		           // Example: the literal text a\r\nb becomes a, CR, LF, b, while a lone a\nb also
		           // becomes a, CR, LF, b.
		           case 'n' : if ( newLnGam > 0 )
							  { rep = "\n" ;
							    newLnGam = 0 ;
							   }
							  else
		                      { rep = "\r\n" ;
							    newLnGam = 0 ;
							   }
		                      break;

		           case 't' : rep = "\t" ;
		                      break;
		
				    // \s, and any unknown escape, gives no replacement, so the two characters stay
				    // in the text unchanged.
				    case 's' : break;

		           // An escaped backslash becomes a single backslash. The next search starts after
		           // it, so it is not read again as the start of an escape.
		           case '\\' : rep = "\\" ;
		                        break;

		           case '\"' : rep = "\"" ;
		                        break;
		               
				   default :   break;
		         }

		         if ( rep != "" )
		         {
		             NormTxt = NormTxt.Remove (i , 2) ;
		             NormTxt = NormTxt.Insert (i , rep) ;
		         }

		         // Resumes after the inserted replacement, or skips both characters of an
		         // unreplaced escape.
		         i = NormTxt.IndexOf('\\', i + (rep == "" ? 2 : rep.Length));
				
			} // while

			 return NormTxt ;
		}

		public static string HexEncode (byte[] buf)
		{
		   return HexEncode (buf , 0 , buf.Length) ;
		}

		/// <summary>
		/// Writes each byte as two lowercase hex digits, padding single digits with a leading zero.
		/// Example: bytes 0x0A and 0xFF give "0aff".
		/// </summary>
		public static string HexEncode (byte[] buf , int offset , int count)
		{
		   string Str = "" ;
			for (int i = offset ; i < offset + count ; i ++)
			{
			    string ch = buf[i].ToString ("x") ;
				if ( ch.Length == 1 )
					 ch = "0" + ch ;
				Str += ch ;
			}
			return Str ;
		}

		/// <summary>
		/// Reads the string two characters at a time. An odd-length string makes the final
		/// Substring throw, and a non-hex pair makes int.Parse throw.
		/// </summary>
		public static byte[] HexDecode (string Str)
		{
			byte[] buf = new byte [Str.Length / 2] ;

			for ( int i = 0 ; i < Str.Length ; i += 2 )
			{
			    string ch = Str.Substring (i , 2) ;
				buf[i/2] = (byte) int.Parse (ch , NumberStyles.HexNumber) ;
			}

			return buf ;
		}

	/// <summary>
	/// Store TheInt in ToArray at specified location. Note that only
	/// the first four bytes are stored regardless of the size of TheInt
	/// </summary>
	/// <param name="TheInt">The int you want to store</param>
	/// <param name="ToArray">The array you want to store it in</param>
	/// <param name="atIndex">The starting index to store it.</param>

	public static void StoreInt (int TheInt, byte[] ToArray, int atIndex)
	{

		const int intSize = 4;

		// Rejects any write that would run past the array end before changing a byte.
		if (atIndex + intSize > ToArray.Length)
			throw new Exception ( "can't access beyond end of array" );

		// Stores the lowest byte first (little-endian). Example: 0x01020304 becomes 04 03 02 01
		// starting at atIndex.
		for( int i = 0 ; i < intSize ; i ++ )
		{
		    byte val = unchecked ((byte)( TheInt & 0xFF )) ;
			ToArray[atIndex + i] = val ;
		    TheInt = TheInt >> 8 ;
		}
	}

	/// <summary>
	/// Extract an integer from an array
	/// </summary>
	/// <param name="ToArray">Source of integer</param>
	/// <param name="atIndex">Starting Index</param>
	/// <returns>Extracted Integer</returns>

	public static int RetrieveInt(byte[] ToArray, int atIndex)
	{
		const int intSize = 4;

		// Rejects any read that would run past the array end.
		if (atIndex + intSize > ToArray.Length)
			throw new Exception ( "can't access beyond end of array" );

		int TheInt = 0;
		// Reads the four bytes from the highest address down, shifting each one in, which rebuilds
		// the value StoreInt wrote. Example: 04 03 02 01 gives 0x01020304.
		for ( int i = 0; i < intSize; i++ )
		{
			byte aByte = ToArray[atIndex + intSize - i - 1];
			TheInt = TheInt << 8;
			TheInt = TheInt | aByte;
		}

		return TheInt;
	}

  //-------------------------------------- 
  public Utils()
  {
  }
  
}







}
