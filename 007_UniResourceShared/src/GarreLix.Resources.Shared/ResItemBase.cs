/*
 * Defines the shared metadata of a resource item and a binary item built on it. ResItemBase keeps
 * identity, ownership, timestamps and edit flags, and ties its encoder and decoder to one encoding
 * sequence ID, throwing when they disagree. MetaClone copies the metadata into a fresh subclass
 * instance from CreateInstance, while SetData carries the payload separately. ResBinItemBase keeps
 * bytes in _data: Data encodes on write and decodes on read, RawData skips both and tracks
 * modification, and ResetEncodings turns the stored bytes back into plain form.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using GarreLix.Resources.Encoders;

namespace GarreLix.Resources.Shared
{ 
		[Serializable] 
    public abstract class ResItemBase
    {
				public string   Culture;
				public string   ID;
				public string   Name;
				public int      LocID;
				[XmlIgnore, System.Xml.Serialization.SoapIgnoreAttribute] 
				public IKeyInfo AccessKey;

				/// <summary>
				/// Keys default to -1 and dates to MinValue until they are assigned; the
				/// constructor replaces CreateAt and LastAccess with the current UTC time.
				/// </summary>
				public long     ArchiveKey = -1;
				public DateTime CreateAt = DateTime.MinValue;
				public DateTime LastAccess = DateTime.MinValue;
				public DateTime LastModified = DateTime.MinValue;
				public DateTime PrevModified = DateTime.MinValue;
				public long     ContextID = -1;
				public long     ProjectID = -1;
				public bool     Editable = true;
				public bool     Delete = true;
				public SiteUser Author;
				public decimal  Score;
				public ScoreInfo[] VoteCounts;
				public string   Note;

				/// <summary>
				/// _encseq holds the ID of the encoding chain shared by _encoder and _decoder; the
				/// Encoder, Decoder and EncodingSeq setters keep the three consistent.
				/// </summary>
				private bool _modified;
				private bool update = true;
				private IForwardChain _encoder;
				private IForwardChain _decoder;
				private string _encseq;

				public abstract string ContentType
				{
						get;
						set;
				}

				public bool ContentTypeChanged;

				public abstract ResItemBase CreateInstance();
				public abstract void SetData(ResItemBase itm);
				public abstract void ResetEncodings();

				public string Page = "";

				/// <summary>
				/// Setting true moves LastModified into PrevModified and stamps the current UTC
				/// time, so ResetState can undo one stamp. Setting false leaves both dates alone.
				/// Every true assignment stamps again, even when the flag is already true.
				/// </summary>
				public bool Modified 
				{
						get{ return _modified; }
                    
						set
						{ 
								_modified = value;

								if (_modified)
								{
										PrevModified = LastModified;
										LastModified = System.DateTime.UtcNow;
								}
						}
				}

        public ResItemEditingMode EditingMode;

				/// <summary>
				/// A non-editable item reports false here whatever was stored; the stored flag
				/// shows again once Editable is true.
				/// </summary>
				public bool Update 
				{
						get
						{ 
								if (!Editable) 
										return false; 

								return update;
						}
						set{ update = value; }
				}

				public bool Monitoring;

				public int  SeqNo;

				public bool AllLoaded;

    public ResItemTransaction TransactMode;

				/// <summary>
				/// The first non-null encoder fixes the encoding sequence to its ID, and a later
				/// encoder or decoder with another ID throws. Null clears the encoder without
				/// touching the sequence.
				/// </summary>
				[XmlIgnore, System.Xml.Serialization.SoapIgnoreAttribute] 
				public virtual IForwardChain Encoder
				{
						get { return _encoder; }

						set
						{
                        if (value != null)
                            {
							    if (_encseq == null)
									     _encseq = value.ID;

						    	     else if (_encseq != value.ID)
        								     throw new Exception("Encoder mismatch, the source encoding sequence is " +  _encseq);
                                     }

								     _encoder = value;
  						     }
				    }


		    	/// <summary>
		    	/// Follows the same rule as Encoder and shares _encseq, so an encoder and decoder
		    	/// can only be paired when their IDs match.
		    	/// </summary>
		    	[XmlIgnore, System.Xml.Serialization.SoapIgnoreAttribute] 
				  public IForwardChain Decoder
			  	{
				    		get { return _decoder; }

						     set
						     {
						   	     if (value != null)
                            {
							           if (_encseq == null)
									             _encseq = value.ID;

						               else if (_encseq != value.ID)
									                  throw new Exception("Encoder mismatch, the source encoding sequence is " +  _encseq);
						           }

						     	     _decoder = value;
						     }
				    }

				/// <summary>
				/// A non-blank value must equal the ID of any encoder or decoder already set, or it
				/// throws. Null or whitespace is stored without a check; null lets the next encoder
				/// or decoder fix the sequence again.
				/// </summary>
				public string EncodingSeq
				{
						get { return _encseq; }

						set 
						{    
								if (value != null && value.Trim() != "")
								{
										if(_decoder != null && _decoder.ID != value)
											 throw new Exception("Encoder mismatch, the source encoding sequence is assigned as " +  _decoder.ID);

										if (_encoder != null && _encoder.ID != value)
											 throw new Exception("Encoder mismatch, the source encoding sequence is assigned as " + _encoder.ID);
								}
								     _encseq = value; 
				    }
				}

				/// <summary>
				/// Base items have no storage for a preference: reads give false and writes are
				/// discarded. ResOptItemBase overrides this with a real field.
				/// </summary>
				protected virtual bool pref
				{
						get { return false;}
						set{}
				}

				public bool Preferred
				{
						get { return pref; }
                    set { pref = value; }
				}

				public ResItemBase()
				{
						this.CreateAt = DateTime.UtcNow;
						this.LastAccess = DateTime.UtcNow;
				}

				public virtual ResItemBase MetaClone()
				{
						return MetaClone(false);
				}

				/// <summary>
				/// Copies metadata only, not the payload. The copy shares the source's encoder,
				/// decoder and VoteCounts array, and its Note is reset to empty. Modified is copied
				/// before LastModified so that the copied timestamp replaces the one the Modified
				/// setter stamps; PrevModified is not copied.
				/// </summary>
				public virtual void MetaClone(ResItemBase itm)
                {
						itm.ID        = this.ID;
						itm.Name      = this.Name;
						itm.LocID     = this.LocID;
						itm.ContextID = this.ContextID;
						itm.ProjectID = this.ProjectID;
						itm.Page      = this.Page;
						itm.ArchiveKey= this.ArchiveKey;
						itm.Score     = this.Score;
						itm.VoteCounts= this.VoteCounts;
						itm.Editable  = this.Editable;
						itm.Delete    = this.Delete;
						itm.Author    = this.Author;
						itm.Modified  = this.Modified;
						itm.Update    = this.Update;
						itm.TransactMode = this.TransactMode;
						itm.Monitoring= this.Monitoring;
						itm.Culture   = this.Culture;
						itm.ContentType= this.ContentType;
						itm.SeqNo     = this.SeqNo;
						itm.AllLoaded = this.AllLoaded;
						itm.Note      = "";
						itm.CreateAt  = this.CreateAt;
						itm.LastAccess= this.LastAccess;
						itm.LastModified= this.LastModified;
						itm._encseq   = this._encseq;
						itm._encoder  = this._encoder;
						itm._decoder  = this._decoder;
				}

				/// <summary>
				/// Reverts the last stamp made by Modified = true. A second call changes nothing
				/// more because PrevModified stays the same.
				/// </summary>
				public void ResetState()
				{
						LastModified = PrevModified;
				}

				/// <summary>
				/// With neutral set, the copy's LocID becomes 0; for example, a source with LocID 7
				/// yields a clone with LocID 0.
				/// </summary>
				public virtual ResItemBase MetaClone( bool neutral)
				{
						ResItemBase itm = this.CreateInstance();

						this.MetaClone(itm);

						if (neutral) itm.LocID = 0;

                    return itm;
				}
		}


		[Serializable]  
    	public class ResBinItemBase : ResItemBase
		{
				[XmlIgnore, System.Xml.Serialization.SoapIgnoreAttribute] 
				public override IForwardChain Encoder
				{
						get { return base.Encoder; }

						set
						{
								// When the first encoder is attached while data is already
								// present, the plain bytes are encoded in place. If Encode fails,
								// _data stays as it was. Replacing an encoder that is already set
								// does not re-encode.
								if (value != null && _data != null && _data.Length > 0 && this.Encoder == null)
								{
										IResTransformer trans = value; // just the way FxCop likes to be

										byte[] outdata;

										if (trans.Encode(AccessKey, _data, out outdata))
                                _data = outdata;
								}

						    	base.Encoder = value;
						}
				}

				/// <summary>
				/// Reads stamp LastAccess. Writes compare against the current bytes: a length
				/// change (3 bytes to 4), any differing byte, or null against non-null sets
				/// Modified. Identical bytes leave _data alone unless Modified was already true.
				/// </summary>
				[XmlIgnore, System.Xml.Serialization.SoapIgnoreAttribute] 
				public byte[] RawData 
				{ 
						get
						{ 
								this.LastAccess = System.DateTime.UtcNow;
								return _data;
						}

						set
						{ 
								if (_data != null && value != null)
								{
										if (_data.Length != value.Length)
												Modified = true;
										else
										    for (int i=0;i<value.Length;i++)
												    if (_data[i] != value[i])
														    { Modified = true; break; }
								}
								else if (_data != null || value != null)
										Modified = true;
                    
								if (this.Modified)
										_data = value; // set modified field.
						}
				}  
					
				/// <summary>
				/// Decodes only when a decoder exists and the data is non-empty; a failed decode
				/// returns the stored encoded bytes.
				/// </summary>
				[XmlIgnore, System.Xml.Serialization.SoapIgnoreAttribute] 
				public byte[] Data 
				{ 
						get
						{ 
								if (Decoder != null && RawData != null && RawData.Length > 0)
								{
										IResTransformer trans = Decoder; // just the way FxCop likes to be
										byte[] outdata;

										if (trans.Decode(AccessKey, this.RawData, out outdata))
												return outdata;
								}
								
								return RawData;
						}
									
						// With no encoder, or with null or empty input, the value is stored as
						// given. Otherwise the encoded bytes go through RawData, and a failed
						// encode stores null, which clears the data.
						set
						{ 
								if (Encoder == null || value == null || value.Length == 0)
								{
										RawData = value;
										return;
								}

								IResTransformer trans = Encoder; // just the way FxCop likes to be
								byte[] outdata;

								if (!trans.Encode(AccessKey, value, out outdata))
										RawData = null;
								else
										RawData = outdata;
						}
				}

				/// <summary>
				/// Sets the bytes directly, skipping encoding, comparison and the Modified stamp,
				/// so the caller supplies bytes already in stored form.
				/// </summary>
				public void InitData(byte[] value)
				{
						_data = value;
				}

				public byte[] _data;

				private string _ctype = "";
				/// <summary>
				/// Sets ContentTypeChanged only on an actual change; nothing here clears the flag.
				/// </summary>
				public override string ContentType
				{
						get
						{
								return _ctype;
						}

						set
						{
								if (_ctype != value)
								{
										_ctype = value;
										ContentTypeChanged = true;
								}
						}
				}

				public override ResItemBase CreateInstance()
				{
						return new ResBinItemBase();
				}

				/// <summary>
				/// Takes the other item's stored bytes as they are, still encoded, and reading them
				/// through RawData stamps that item's LastAccess.
				/// </summary>
				public override void SetData(ResItemBase itm)
				{
						this._data = (itm as ResBinItemBase).RawData;
				}

				/// <summary>
				/// Acts only when a decoder is set: it decodes the payload into _data, then drops
				/// the encoder, decoder and key. Without a decoder nothing changes, even if an
				/// encoder is set.
				/// </summary>
				public override void ResetEncodings()
				{
						if (this.Decoder != null)
						{
								this._data = Data;
								this.Encoder = null;
								this.Decoder = null;
								this.AccessKey = null;
						}
				}
		}
}
