/*
 * VoteType is an entity with a byte Id and a Name, plus state flags (persisted, changed, deleted)
 * and a cached distinct string. Binary serialization goes through JSON: GetObjectData writes a
 * shallow copy as JSON bytes under the key "data", and the SerializationInfo constructor reads
 * those bytes back and merges them into the new instance. ShallowCopy copies Id and Name and
 * decides whether the changed flag survives. MergeChanges copies fields only into a target that is
 * not persisted. The Votes set is created on first read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class VoteType : IDbEntity
	{
		#region Service Provider Members

		public bool IsOperationHandled = false;
		private bool _isPersisted = false;
		private bool _startAutoUpdating = false;
		private int _updateIndex = -1;
		private bool _isEntityChanged = true;
		private String _distinctString;
		private bool _isDeleted = false;

		public string CacheKey => Id.ToString();

		[DataMember]
		public bool IsPersisted { get { return _isPersisted; } set { _isPersisted = value; } }
		public bool StartAutoUpdating { get { return _startAutoUpdating;} set { _startAutoUpdating = value; } }
		[DataMember]
		public int UpdateIndex { get { return _updateIndex; } set { _updateIndex = value; } }
		/// <summary>
		/// Only Name takes part, and the trailing line break is trimmed, so Name "Up" yields "Name
		/// = Up".
		/// </summary>
		public string SignatureString { get {
			string sigString = "";
			sigString += "Name = " + Name + "\r\n";
			return sigString.Trim();
		} }

		[DataMember]
		public String DistinctString { 
			get {
				// The value is computed once and cached, so a later change to Name does not
				// refresh it unless DistinctString is set again.
				if (_distinctString == null)
				{
					_distinctString = GetDistinctString(true);
				}
				return _distinctString; }
			set { _distinctString = value; } }
		private String GetDistinctString(bool ShowPathInfo) {
			
			
			// A null Name makes Trim throw here, which is why NormalizeValues turns null into an
			// empty string; Name " Up " gives "Up".
			return String.Format("{0}", Name.Trim());
		}
		[DataMember]
		public bool IsEntityChanged { get { return _isEntityChanged; } set { _isEntityChanged = value; } }

		[DataMember]
		public bool IsDeleted
		{
			get { return _isDeleted; }
			set { _isDeleted = value; }
		}

	#endregion
	#region Constructors
		public VoteType() { }

		/// <summary>
		/// The bytes stored under "data" are parsed into a temporary VoteType, whose Id, Name and
		/// IsPersisted are then copied onto this instance.
		/// </summary>
		public VoteType(SerializationInfo info, StreamingContext context)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(VoteType));

			MemoryStream stream = new MemoryStream();
			byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
			stream.Write(data, 0, data.Length);
			stream.Position = 0;

			VoteType deserializedVoteType = ser.ReadObject(stream) as VoteType;

			// MergeChanges returns without copying when the target is persisted, so the flag must
			// be cleared first; afterwards it takes the deserialized value.
			IsPersisted = false;
			StartAutoUpdating = false;
			MergeChanges(deserializedVoteType, this);
			StartAutoUpdating = true;
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(VoteType));

			MemoryStream stream = new MemoryStream();
			// The copy does not carry this instance's vote associations, so only the scalar fields
			// and flags end up in the stored bytes.
			ser.WriteObject(stream, ShallowCopy());
			info.AddValue("data", stream.ToArray(), typeof(byte[]));
		}

	#endregion
		
	#region Entity Members
	#region Fields
		#region Field member: Id

		[Key]
		[Required]
		[Editable(false)]
		[DataMember(IsRequired = true)]
		public Byte Id
		{
			get
			{
				return _Id;
			}
			set
			{
				if (_Id != value)
				{
					_Id = value;
						
				}
			}
		}
		private Byte _Id = default(byte);
	
		#endregion
		#region Field member: Name

		[Key]
		[StringLength(50)]
		[DataMember(IsRequired = true)]
		[Required]
		[Editable(false)]
		public String Name
		{
			get
			{
				return _Name;
			}
			set
			{
				if (_Name != value)
				{
					_Name = value;
						
				}
			}
		}
		private String _Name = default(String);
	
		#endregion

	#endregion
	#region Associations

		#region EntitySet Votes


		private VoteSet _Votes = null;
		[DataMember]
		public VoteSet Votes
		{
			get
			{
				// Created on first read, so the getter never returns null unless a setter stored
				// null.
				if (_Votes == null)
					_Votes = new VoteSet();
				return _Votes;
			}

			set
			{
				_Votes = value;
			}
		}


		public IEnumerable<Vote> VoteEnum { get; set; }

		[DataMember]
		public Vote[] ChangedVotes { get; set; }

		#endregion

	#endregion
	
	#endregion
	#region Equality Members

		/// <summary>
		/// Identity is decided by Id alone; a null argument is never identical.
		/// </summary>
		public bool IsEntityIdentical(VoteType other)
		{
			if (other == null)
			{
				return false;
			}
			
			
			if (this.Id != other.Id)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sameness is decided by Name alone, using ordinal string equality.
		/// </summary>
		public bool IsEntityTheSame(VoteType other)
		{
			if (other == null)
			{
				return false;
			}

			
			if (this.Name != other.Name)				return false;

			return true;
		}

		#endregion
		
	#region Merge Members
				
		public static void MergeChanges(VoteType from, VoteType to)
		{
			if (to.IsPersisted)
			{
				return;
			}

			// IsPersisted is copied before Id and Name.
			to.IsPersisted = from.IsPersisted;
						
			to.Id = from.Id;
						
			to.Name = from.Name;
					
		}
		
		public void UpdateChanges(VoteType newdata)
		{
			// newdata is not read; the sum has no terms, so the flag always becomes false.
			this.IsEntityChanged = 			
			( 0 
			) > 0;
		}
		#endregion
		#region Normalization Members
		public void NormalizeValues()
		{
			StartAutoUpdating = false;

			
			if (Name == null)
			{
				Name = "";
			}
			StartAutoUpdating = true;
		}
		#endregion
		IDbEntity IDbEntity.ShallowCopy(bool preserveState)
		{
			return ShallowCopy(false, preserveState);
		}
		
		public VoteType ShallowCopy(bool allData = false, bool preserveState = false)
		{
			var c = new VoteType {
				StartAutoUpdating = false,
				Id = Id,
				Name = Name,
			};
			
			
			// The copy gets a freshly computed string rather than this instance's cached value.
			c.DistinctString = GetDistinctString(true);			
			c.IsPersisted = IsPersisted;
			// Without preserveState, the copy starts out marked as unchanged.
			if (preserveState)
			{
				c.IsEntityChanged = IsEntityChanged;
			}
			else
			{
				c.IsEntityChanged = false;
			}
			c.StartAutoUpdating = true;		
			return c;
		}
		
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();		
			builder.Append(
				"\r\n" +
				"----===== [[VoteType]] =====----\r\n" +
				"  Id = " + Id +
				"\r\n  Name = '" + Name + "'"
							 );
			builder.Append(" (natural id)");
builder.Append("\r\n");
			return builder.ToString();
		}
	}
}
