/*
 * Builds encoding pipelines as linked nodes, where each EncodingChain wraps one transformer and an
 * optional inner chain. Encode first runs the inner chain, turning the input into the type this
 * node's transformer accepts, then applies its own transformer, so data passes from the innermost
 * link outward. Type compatibility between neighbouring links is checked when a link or
 * transformer is attached, which lets Encode dispatch only on the transformer's InType. ID and
 * DataSequence follow the same path, listing inner links first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GarreLix.Resources.Encoders
{
    public class EncodingChain<T, C> : TransformChain<T, C>
        where T : class, IResTransformer, new()
        where C : class, IForwardChain
    {
        /// <summary>
        /// This link's transformer must be set, by constructor or by Transformer, before Encode,
        /// ID, OutType or DataSequence are used; the parameterless and chain-only constructors
        /// leave it null.
        /// </summary>
        protected T     _transf;
        public override ResDataDirection Direction  {get  {return ResDataDirection.Encoding;}}
        /// <summary>
        /// The pipeline's input type is that of the innermost link, because raw input enters there;
        /// its output type comes from this outermost transformer.
        /// </summary>
        public override ResIODataType    InType     {get  {return next == null ? _transf.InType : next.InType;}}
        public override ResIODataType    OutType    {get  {return _transf.OutType;}}
        public override DataRecord       Result     {get  {return null;}}
        public override List<DataRecord> DataSequence
        {
            get
            {
                // With tracing on for this link's transformer, the list holds the inner chain's
                // records first and this link's Result last. With tracing off the list is empty,
                // even if inner links trace.
                if (_transf.TraceOn)
                {
                    List<DataRecord> seq = new List<DataRecord>();
                    if (_next != null)
                        seq.AddRange(_next.DataSequence.ToArray());
                    seq.Add(_transf.Result);
                    return seq;
                }
                
                else
                    return new List<DataRecord>();
            }
        }

        public EncodingChain()
        {
        }

        public EncodingChain(T e){_transf = e;}

        /// <summary>
        /// The inner chain is attached before any transformer exists, so the next setter checks
        /// only that both run in the same direction. The type check happens later, when Transformer
        /// is assigned.
        /// </summary>
        public EncodingChain(C c)
        {
            next = c;
        }

        /// Constructor	
        public EncodingChain(T e, C c)
        {
            // The transformer's input is compared with the inner link's transformer output. The
            // next setter then repeats the check against the inner chain's OutType and also
            // requires matching directions.
            _transf = e;
            if (_transf.InType != c.Transformer.OutType)
                throw new Exception("The current chain: <" + c.GetType().FullName +
                    "> is incompatible with the transformer: " + e.GetType().FullName + ">");
            next = c;
        }

        public override string ID
        {
            get {
                // For a two-link chain whose inner transformer has ID A and outer one B, the
                // result is A|B; a single link yields its own ID without a separator.
                string hdr=(next != null)? next.ID+"|":"";
                hdr += _transf.ID;
                return hdr;            
            }
        }

		public override	bool Encode(IKeyInfo key,  string text,        out string encoded)
		{
            // The inner chain must first turn the text into what this transformer takes: with Text
            // the text is re-encoded in place, with Binary it becomes bytes. An inner failure, or
            // an input type other than these two, returns false with encoded null, and this
            // transformer does not run.
            if (next != null)
            {
                byte[] inner;
                ResIODataType type = _transf.InType;
                switch (type)
                {
                    case ResIODataType.Text:
                        if (next.Encode(key, text, out text))
                            return _transf.Encode(key, text, out encoded);
                        encoded = null;
                        return false;

                    case ResIODataType.Binary:
                        if (next.Encode(key, text, out inner))
                            return _transf.Encode(key, inner, out encoded);
                        encoded = null;
                        return false;
                }
                encoded = null;
                return false;
            }
            // Without an inner chain, this link is the whole pipeline and encodes the input
            // directly.
            return _transf.Encode(key, text, out encoded);
		}
   
		public override bool Encode(IKeyInfo key,  string text,        out byte[] encoded)
		{
            if (next != null)
            {
                byte[] inner;
                ResIODataType type = _transf.InType;
                switch (type)
                {
                    case ResIODataType.Text:
                        if (next.Encode(key, text, out text))
                            return _transf.Encode(key, text, out encoded);
                        encoded = null;
                        return false;

                    case ResIODataType.Binary:
                        if (next.Encode(key, text, out inner))
                            return _transf.Encode(key, inner, out encoded);
                        encoded = null;
                        return false;
                }
                encoded = null;
                return false;
            }
            return _transf.Encode(key, text, out encoded);
        }
   
        /// <summary>
        /// For byte input with a Binary transformer, the inner chain's output overwrites data
        /// before this link runs; with Text, that output comes back as a string.
        /// </summary>
        public override bool Encode(IKeyInfo key,  byte[] data,        out string encoded)            
        {
            if (next != null)
            {
                string inner;
                ResIODataType type = _transf.InType;
                switch (type)
                {
                    case ResIODataType.Text:
                        if (next.Encode(key, data, out inner))
                            return _transf.Encode(key, inner, out encoded);
                        encoded = null;
                        return false;

                    case ResIODataType.Binary:
                        if (next.Encode(key, data, out data))
                            return _transf.Encode(key, data, out encoded);
                        encoded = null;
                        return false;
                }
                encoded = null;
                return false;
            }
            return _transf.Encode(key, data, out encoded);
        }
   
		public override bool Encode(IKeyInfo key,  byte[] data,        out byte[] encoded)            
        {
            if (next != null)
            {
                string inner;
                ResIODataType type = _transf.InType;
                switch (type)
                {
                    case ResIODataType.Text:
                        if (next.Encode(key, data, out inner))
                            return _transf.Encode(key, inner, out encoded);
                        encoded = null;
                        return false;

                    case ResIODataType.Binary:
                        if (next.Encode(key, data, out data))
                            return _transf.Encode(key, data, out encoded);
                        encoded = null;
                        return false;
                }
                encoded = null;
                return false;
            }
            return _transf.Encode(key, data, out encoded);
        }
   
        public override IResTransformer Transformer
        {
            get { return _transf; }
            set
            {
                // When an inner chain exists, the new transformer's input must match the inner
                // chain's OutType.
                _transf = value as T;
                if (next != null)
                {
                    if (_transf.InType != next.OutType)
                        throw new Exception("The current type: <" + value.GetType().FullName + "> is incompatible with the existing chain: " + next.GetType() + ">");
                    // This check runs only for a link that reports Decoding; EncodingChain itself
                    // reports Encoding, so here only the input check applies.
                    if (Direction == ResDataDirection.Decoding)
                        if (_transf.OutType != next.Transformer.InType)
                            throw new Exception("The current type: <" + value.GetType().FullName + "> is incompatible with the existing chain: " + next.GetType().FullName + ">");
                }
            }
        }

        public override IForwardChain ChangeType() { throw new NotSupportedException(); }

        protected override C  next
        {
            get { return _next; }
            set 
            {
                if (value != null)
                {
                    // Setting null detaches the inner chain without checks. A non-null chain must
                    // run in the same direction and, if a transformer is already set, must produce
                    // what that transformer accepts.
                    if (_transf != null && _transf.InType != value.OutType)
                        throw new Exception("The current chain: <" + value.GetType().FullName +
                            "> is incompatible with the existing transformer: "
                            + _transf.GetType().FullName + ">");
                    if (value.Direction != this.Direction)
                        throw new Exception("The current chain: <" + this.GetType().FullName +
                            "> is incompatible with the extension: " + value.GetType().FullName + ">");
                }
                _next = value; 
            }
        }
        private C       _next = null;
    }
}
