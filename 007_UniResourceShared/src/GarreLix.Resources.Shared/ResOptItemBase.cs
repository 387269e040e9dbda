/*
 * Adds option items that carry a real preference flag and sort by score, highest first. Also adds
 * a binary option item that stores its payload the same way as the binary resource item. Bytes are
 * encoded on write through Encoder and decoded on read through Decoder, while RawData tracks
 * modification.
 */
using System;
using System.Xml.Serialization;
using GarreLix.Resources.Encoders;

namespace GarreLix.Resources.Shared
{
		[Serializable]
		public abstract class ResOptItemBase : ResItemBase, IComparable
		{
				/// <summary>
				/// Holds the value behind Preferred, which the base class would discard.
				/// </summary>
				private bool _pref;

				protected override bool pref
				{
						get{ return _pref;}
						set{_pref = value;}
				}

				/// <summary>
				/// Orders by descending Score: this item at 5 against another at 8 returns 1, which
				/// places this item after the other.
				/// </summary>
				public int CompareTo(object obj)
				{
						ResOptItemBase o = obj as ResOptItemBase;

						if (o.Score > Score)
								return 1;

						if (o.Score < Score)
								return -1;

						return 0;
				}
		}

		[Serializable]  
    	public class ResOptBinItem : ResOptItemBase, IComparable
		{
				[XmlIgnore, SoapIgnore]
				public override IForwardChain Encoder
				{
						get { return base.Encoder; }

						set
						{
								// Encodes bytes already held when the first encoder is attached;
								// if Encode fails they stay plain.
								if (value != null && _data != null && _data.Length > 0 && this.Encoder == null)
								{
										IResTransformer trans = value; // just the way FxCop likes to be
										byte[] outdata;

										if (trans.Encode(this.AccessKey, _data, out outdata))
												_data = outdata;
								}

						    base.Encoder = value;
						}
				}

				[XmlIgnore, SoapIgnore]
				public byte[] RawData 
				{ 
						get
						{ 
								this.LastAccess = System.DateTime.UtcNow;
								return _data;
						}

						// Sets Modified on a length change, any differing byte, or null against
						// non-null, and stores the value only while Modified is true.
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

				[XmlIgnore, SoapIgnore]
				public byte[] Data 
				{ 
						get
						{ 
								if (Decoder != null && RawData != null && RawData.Length > 0)
								{
										IResTransformer trans = Decoder; // just the way FxCop likes to be
										byte[] outdata;

										if (trans.Decode(this.AccessKey, this.RawData, out outdata))
												return outdata;
								}
								
								return RawData;
						}
									
						set
						{ 
								// With no encoder, or with null or empty input, the value is
								// stored as given; a failed encode stores null.
								if (Encoder == null || value == null || value.Length == 0)
								{
										RawData = value;
										return;
								}

								IResTransformer trans = Encoder; // just the way FxCop likes to be
								byte[] outdata;

								if (!trans.Encode(this.AccessKey, value, out outdata))
										RawData = null;
								else
										RawData = outdata;
						}
				}

				/// <summary>
				/// Stores the bytes as given, with no encoding, no comparison and no Modified
				/// stamp.
				/// </summary>
				public void InitData(byte[] value)
				{
						_data = value;
				}

				public byte[] _data;

				private string _ctype = "";

				/// <summary>
				/// Unlike the binary resource item, setting the content type here never sets
				/// ContentTypeChanged.
				/// </summary>
				public override string ContentType
				{
						get
						{
								return _ctype;
						}

						set
						{
								_ctype = value;
						}
				}

				public override ResItemBase CreateInstance()
				{
						return new ResOptBinItem();
				}

				public override void SetData(ResItemBase itm)
				{
						this._data = (itm as ResBinItemBase).RawData;
				}

				/// <summary>
				/// Only when a decoder is set: decodes the payload into _data, then drops the
				/// encoder, decoder and key.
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
