/*
 * Defines text/binary-typed base transformers and a decoding chain that passes data through linked
 * transformers in turn. Four abstract bases fix a transformer's input and output kinds; each
 * leaves only the Encode and Decode overloads from its InType to its OutType abstract and makes
 * the other six throw. TransformChain<T,C> wraps one transformer plus an optional next link of
 * type C, and its trace switch is shared down the chain. DecodingChain runs its own transformer
 * first, then hands the intermediate value, whose kind follows that transformer's OutType, to the
 * next link's matching overload. Links are checked for matching types and direction when attached,
 * and each transformer's trace record is collected in chain order by DataSequence.
 */
using System;
using System.Collections.Generic;

namespace GarreLix.Resources.Encoders {
    //encoders specialize methods of the IResTransformer which leaves nodes in the chain unchanged
    //all encoding methods throw an exception if the corresponding method is undefined

    public abstract class TTResTransformer : IResTransformer {

        /// <summary>
        /// Holds the trace record while tracing is on; null means tracing is off, so TraceOn is
        /// derived from this field rather than stored separately.
        /// </summary>
        protected DataRecord _result = null;

        public abstract string ID { get; }

        /// <summary>
        /// Text in and text out: only the string-to-string Encode and Decode are abstract, and a
        /// chain reads these two properties to pick which overload to call.
        /// </summary>
        public ResIODataType InType { get { return ResIODataType.Text; } }
        public ResIODataType OutType { get { return ResIODataType.Text; } }

        public bool TraceOn { 
            get { return _result != null; }
            // Setting true replaces any earlier record with a fresh one tagged with this
            // transformer, so a second true discards collected data; false drops the record.
            set { if ( value ) {
                      _result = new DataRecord();
                      _result.op = this;
                  }
                  else
                      _result = null;
            }
        }

        /// <summary>
        /// Stays null until TraceOn is set to true; DecodingChain.DataSequence reads it only after
        /// checking TraceOn.
        /// </summary>
        public DataRecord Result { get { return _result; } }

        public abstract bool Encode(IKeyInfo key, string text, out string encoded);
        /// <summary>
        /// The overloads whose types differ from InType/OutType always throw, so calling the wrong
        /// one fails immediately instead of returning false.
        /// </summary>
        public bool Encode(IKeyInfo key, string text, out byte[] encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Encode(IKeyInfo key, byte[] data, out string encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Encode(IKeyInfo key, byte[] data, out byte[] encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public abstract bool Decode(IKeyInfo key, string encoded, out string text);
        public bool Decode(IKeyInfo key, byte[] encoded, out string text) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, string encoded, out byte[] data) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, byte[] encoded, out byte[] data) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
    }

    /// <summary>
    /// Text in, binary out: both the abstract Encode and the abstract Decode take a string and
    /// yield bytes, so decoding here also runs from InType to OutType.
    /// </summary>
    public abstract class TBResTransformer : IResTransformer {

        protected DataRecord _result = null;

        public abstract string ID { get; }

        public ResIODataType InType { get { return ResIODataType.Text; } }
        public ResIODataType OutType { get { return ResIODataType.Binary; } }

        public bool TraceOn { 
            get { return _result != null; }
            set { if ( value ) {
                      _result = new DataRecord();
                      _result.op = this;
                  }
                  else
                      _result = null;
            }
        }

        public DataRecord Result { get { return _result; } }

        public bool Encode(IKeyInfo key, string text, out string encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public abstract bool Encode(IKeyInfo key, string text, out byte[] encoded);
        public bool Encode(IKeyInfo key, byte[] data, out string encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Encode(IKeyInfo key, byte[] data, out byte[] encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, string encoded, out string text) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, byte[] encoded, out string text) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public abstract bool Decode(IKeyInfo key, string encoded, out byte[] data);
        public bool Decode(IKeyInfo key, byte[] encoded, out byte[] data) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
    }

    /// <summary>
    /// Binary in, text out: both abstract overloads take bytes and yield a string; the remaining
    /// six throw.
    /// </summary>
    public abstract class BTResTransformer : IResTransformer {

        protected DataRecord _result = null;

        public abstract string ID { get; }

        public ResIODataType InType { get { return ResIODataType.Binary; } }
        public ResIODataType OutType { get { return ResIODataType.Text; } }

        public bool TraceOn { 
            get { return _result != null; }
            set { if ( value ) {
                      _result = new DataRecord();
                      _result.op = this;
                  }
                  else
                      _result = null;
            }
        }

        public DataRecord Result { get { return _result; } }

        public bool Encode(IKeyInfo key, string text, out string encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Encode(IKeyInfo key, string text, out byte[] encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public abstract bool Encode(IKeyInfo key, byte[] data, out string encoded);
        public bool Encode(IKeyInfo key, byte[] data, out byte[] encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, string encoded, out string text) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public abstract bool Decode(IKeyInfo key, byte[] encoded, out string text);
        public bool Decode(IKeyInfo key, string encoded, out byte[] data) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, byte[] encoded, out byte[] data) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
    }

    /// <summary>
    /// Binary in and binary out; only the byte-array-to-byte-array Encode and Decode are left
    /// abstract.
    /// </summary>
    public abstract class BBResTransformer : IResTransformer {

        protected DataRecord _result = null;

        public abstract string ID { get; }

        public ResIODataType InType { get { return ResIODataType.Binary; } }
        public ResIODataType OutType { get { return ResIODataType.Binary; } }

        public bool TraceOn { 
            get { return _result != null; }
            set { if ( value ) {
                      _result = new DataRecord();
                      _result.op = this;
                  }
                  else
                      _result = null;
            }
        }

        public DataRecord Result { get { return _result; } }


        public bool Encode(IKeyInfo key, string text, out string encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Encode(IKeyInfo key, string text, out byte[] encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Encode(IKeyInfo key, byte[] data, out string encoded) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public abstract bool Encode(IKeyInfo key, byte[] data, out byte[] encoded);
        public bool Decode(IKeyInfo key, string encoded, out string text) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, byte[] encoded, out string text) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public bool Decode(IKeyInfo key, string encoded, out byte[] data) { throw new Exception("The present method is not for this type: " + this.GetType().FullName); }
        public abstract bool Decode(IKeyInfo key, byte[] encoded, out byte[] data);
    }

    //////////////////////////////////////////
    //chains can incorporate any type of transformers
    //to be encoded (before save), to be decoded (after load)

    public abstract class TransformChain<T,C> : IForwardChain, IResTransformer where T : class, IResTransformer, new() where C : class, IForwardChain {

        /// <summary>
        /// Calls the abstract Transformer and next setters from the base constructor, so the
        /// derived overrides run before the derived constructor body; in DecodingChain this means
        /// _transf always starts as a new T and _next as null, and derived constructors then
        /// replace them.
        /// </summary>
        public TransformChain() {
            Transformer = Activator.CreateInstance<T>();
            next = default(C);
        }

        public abstract string ID { get; }

        public abstract ResDataDirection Direction { get ; }
        public abstract ResIODataType InType { get; }
        public abstract ResIODataType OutType { get; }


        /// <summary>
        /// Reads only this link's transformer but writes to every link by recursing through next,
        /// so all links of a chain trace together.
        /// </summary>
        public bool TraceOn{
            get { return Transformer.TraceOn; }
            set { Transformer.TraceOn = value;
                if (next != null) next.TraceOn = value;
            }
        }

        public abstract DataRecord Result { get; }
        public abstract List<DataRecord> DataSequence { get; }

        /// <summary>
        /// The as-cast yields null when c is not a C, which clears the existing next link without
        /// throwing; a non-null C goes through the next setter's checks.
        /// </summary>
        public void AppendChain(IForwardChain c ) {
            next = c as C;
        }

        /// <summary>
        /// Each overload throws unless a derived chain overrides it; DecodingChain overrides only
        /// the four Decode overloads, so Encode on it always throws.
        /// </summary>
        public virtual bool Encode(IKeyInfo key, string text, out string encoded) { throw new NotSupportedException(); }
        public virtual bool Encode(IKeyInfo key, string text, out byte[] encoded) { throw new NotSupportedException(); }
        public virtual bool Encode(IKeyInfo key, byte[] data, out string encoded) { throw new NotSupportedException(); }
        public virtual bool Encode(IKeyInfo key, byte[] data, out byte[] encoded) { throw new NotSupportedException(); }
        public virtual bool Decode(IKeyInfo key, string encoded, out string text) { throw new NotSupportedException(); }
        public virtual bool Decode(IKeyInfo key, byte[] encoded, out string text) { throw new NotSupportedException(); }
        public virtual bool Decode(IKeyInfo key, string encoded, out byte[] data) { throw new NotSupportedException(); }
        public virtual bool Decode(IKeyInfo key, byte[] encoded, out byte[] data) { throw new NotSupportedException(); }

        public abstract IResTransformer Transformer { get; set; }

        public abstract IForwardChain ChangeType();

        /// <summary>
        /// Links are typed as C; derived classes validate a new link in this setter.
        /// </summary>
        protected abstract C next { get; set; }
    }


    public class DecodingChain<T,C> : TransformChain<T,C> where T : class, IResTransformer, new() where C : class, IForwardChain {

        /// <summary>
        /// Relies entirely on the base constructor: a new T and no next link.
        /// </summary>
        public DecodingChain() { }

        /// <summary>
        /// The base constructor has already created a T; this replaces it with e directly, without
        /// the Transformer setter, which needs no check while there is no next link.
        /// </summary>
        public DecodingChain(T e) {
            _transf = e;
            _next = default(C);
        }


        /// <summary>
        /// Keeps the default T made by the base constructor and attaches c through the next setter,
        /// which checks c's InType and Direction.
        /// </summary>
        public DecodingChain(C c) {
            next = c;
        }

        /// <summary>
        /// Assigns e before attaching c so the next setter can compare e.OutType with c.InType;
        /// this line additionally compares it with the InType of c's own transformer.
        /// </summary>
        public DecodingChain(T e, C c) {
            _transf = e;
            if (_transf.OutType != c.Transformer.InType)
                throw new Exception("The current chain: <" + c.GetType().FullName + "> is incompatible with the transformer: " + e.GetType().FullName + ">");
            next = c;
        }


        /// <summary>
        /// Builds the ID from the far end of the chain back to this link: if this link's
        /// transformer has ID "A" and the next link's has "B", the result is "B|A".
        /// </summary>
        public override string ID {
            get {
                string id = next!=null? next.ID+"|" : "";
                id += _transf.ID;
                return id;
            }
        }

        protected T _transf;
        public override ResDataDirection Direction { get { return ResDataDirection.Decoding; } }
        /// <summary>
        /// Input is this link's; output is the last link's, found recursively through next.
        /// </summary>
        public override ResIODataType InType { get { return _transf.InType; } }
        public override ResIODataType OutType { get { 
            if (next == null) return _transf.OutType;
            else
                return next.OutType;
            } }


        /// <summary>
        /// Own transformer first: its OutType picks both the intermediate variable and the next
        /// link's overload (string or byte[]), and next then produces the requested text. A failing
        /// step returns false with a null result and later links do not run. Without a next link
        /// the transformer is called directly, which throws if it lacks a string-to-string Decode.
        /// </summary>
        public override bool Decode(IKeyInfo key, string encoded, out string text) {
            if (next != null) {
                byte[] binVal;
                switch (_transf.OutType) {
                    case ResIODataType.Text:
                        // The encoded parameter is reused to hold the intermediate text passed to
                        // next.
                        if (!_transf.Decode(key, encoded, out encoded)) { text = null; return false; }
                        return next.Decode(key, encoded, out text);
                    case ResIODataType.Binary:
                        if (!_transf.Decode(key, encoded, out binVal)) { text = null; return false; }
                        return next.Decode(key, binVal, out text); 
                    // An OutType that is neither Text nor Binary ends decoding with false.
                    default:
                        text = null; 
                        return false;
                }
            }
            else
                return _transf.Decode(key, encoded, out text);
        }

        /// <summary>
        /// Same pipeline for binary input; in the Text case text temporarily holds the intermediate
        /// value until next overwrites it.
        /// </summary>
        public override bool Decode(IKeyInfo key, byte[] encoded, out string text) {
            if (next != null) {
                byte[] binVal;
                switch (_transf.OutType) {
                    case ResIODataType.Text:
                        if (!_transf.Decode(key, encoded, out text)) { text = null; return false; }
                        return next.Decode(key, text, out text);
                    case ResIODataType.Binary:
                        if (!_transf.Decode(key, encoded, out binVal)) { text = null; return false; }
                        return next.Decode(key, binVal, out text);
                    default:
                        text = null; 
                        return false;
                }
            }
            else
                return _transf.Decode(key, encoded, out text);
        }

        /// <summary>
        /// Same pipeline for binary output; in the Binary case data first holds the intermediate
        /// bytes and is then overwritten by the next link's result.
        /// </summary>
        public override bool Decode(IKeyInfo key, string encoded, out byte[] data) {
            if (next != null) {
                string strVal;
                switch (_transf.OutType) {
                    case ResIODataType.Text:
                        if (!_transf.Decode(key, encoded, out strVal)) { data = null; return false; }
                        bool rv = next.Decode(key, strVal, out data);
                        
                        return rv;
                    case ResIODataType.Binary:
                        if (!_transf.Decode(key, encoded, out data)) { data = null; return false; }
                        
                        return next.Decode(key, data, out data);
                    default:
                        data = null; 
                        return false;
                }
            }
            // Reached only without a next link, since every switch branch above returns.
            return _transf.Decode(key, encoded, out data);
        }

        //
        // binary input
        //
        public override bool Decode(IKeyInfo key, byte[] encoded, out byte[] data) {
            // Example: a binary-to-text transformer followed by a text-to-binary link takes the
            // Text case, decoding into strVal and then calling next's string overload.
            if (next != null) {
                string strVal;
                switch (_transf.OutType) {
                    case ResIODataType.Text:
                        if (!_transf.Decode(key, encoded, out strVal)) { data = null; return false; }
                        return next.Decode(key, strVal, out data);
                    case ResIODataType.Binary:
                        if (!_transf.Decode(key, encoded, out data)) { data = null; return false; }
                        return next.Decode(key, data, out data);    
                    default:
                        data = null; 
                        return false;
                }
            }
            else
                return _transf.Decode(key, encoded, out data);
        }

        /// <summary>
        /// Field initializers run before the base constructor, so the next setter called there sees
        /// this as null.
        /// </summary>
        private C _next = default(C);

        /// <summary>
        /// A chain keeps no record of its own; per-link records come from DataSequence.
        /// </summary>
        public override DataRecord Result {
            get {
                return null;
            }
        }

        /// <summary>
        /// Collects this link's record and then, recursively, each later link's, in decoding order.
        /// If this link's transformer is not tracing the list is empty even when later links trace;
        /// TraceOn normally switches all links together.
        /// </summary>
        public override System.Collections.Generic.List<DataRecord> DataSequence { get {
            if (_transf.TraceOn) {
                List<DataRecord> dseq = new List<DataRecord>();
                dseq.Add(_transf.Result);
                if (_next != null)
                    dseq.AddRange(_next.DataSequence.ToArray());
                return dseq;
            }
            else
                return new List<DataRecord>();
        } }

        /// <summary>
        /// The as-cast yields null for a value that is not a T. With a next link attached, the new
        /// transformer's OutType must equal both next.InType and the InType of next's own
        /// transformer, otherwise it throws, after _transf has already been replaced.
        /// </summary>
        public override IResTransformer Transformer {
            get { return _transf; }
            set {
                _transf = value as T;

                if (next != null) {
                    if (_transf.OutType != next.InType)
                        throw new Exception("The current type: <" + value.GetType().FullName + "> is incompatible with the existing chain: " + next.GetType() + ">");
                    if (Direction == ResDataDirection.Decoding && _transf.OutType != next.Transformer.InType)
                        throw new Exception("The current type: <" + value.GetType().FullName + "> is incompatible with the existing chain: " + next.GetType().FullName + ">");
                }
            }
        }

        /// <summary>
        /// Decoding chains do not support changing type; this always throws NotSupportedException.
        /// </summary>
        public override IForwardChain ChangeType() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A non-null link must accept this transformer's OutType as its InType, a check skipped
        /// while _transf is null, and must have the same Direction; null clears the link without
        /// checks.
        /// </summary>
        protected override C next { 
            get { return _next;  }
            set {
                if (value != null) {
                    if (_transf != null && _transf.OutType != value.InType)
                        throw new Exception("The current chain: <" + value.GetType().FullName + "> is incompatible with the existing transformer: " + _transf.GetType().FullName + ">");
                    if (value.Direction != Direction)
                        throw new Exception("The current chain: <" + this.GetType().FullName + "> is incompatible with the extension: " + value.GetType().FullName + ">");

                }
                _next = value;
            }
           
        }
    }
}
