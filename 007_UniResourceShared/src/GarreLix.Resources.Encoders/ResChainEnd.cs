/*
 * Implements the end marker of a transformation chain, reporting the ID ".", a Noop direction, NA
 * input and output types, no result and no transformer. Every Encode and Decode overload throws,
 * so code that holds a chain has to recognise this node before asking it to transform anything.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GarreLix.Resources.Encoders
{
    public class ResChainEnd : IForwardChain, IResTransformer
    {

        public string ID            {get {return ".";}}
        public ResDataDirection 
                    Direction       {get {return ResDataDirection.Noop;}}
        public      ResIODataType 
                    InType          {get {return ResIODataType.NA;}}
        public      ResIODataType 
                    OutType         {get {return ResIODataType.NA;}}
        /// <summary>
        /// The setter ignores its value, so tracing always reads as off.
        /// </summary>
        public bool TraceOn         {get {return false;} set{;}}
        public DataRecord   
                    Result          {get {return null;}}
        /// <summary>
        /// Each read returns a new empty list, so items added to it are not kept.
        /// </summary>
        public List<DataRecord> 
                    DataSequence    {get {return new List<DataRecord>();}}

        #region IResTransformer Members

        /// <summary>
        /// All eight overloads throw an exception instead of returning false.
        /// </summary>
        public bool Encode(IKeyInfo key, string text, out string encoded)
        {
            throw new Exception("Invalid operation...");
        }

        public bool Encode(IKeyInfo key, string text, out byte[] encoded)
        {
            throw new Exception("Invalid operation...");
        }

        public bool Encode(IKeyInfo key, byte[] data, out string encoded)
        {
            throw new Exception("Invalid operation...");
        }

        public bool Encode(IKeyInfo key, byte[] data, out byte[] encoded)
        {
            throw new Exception("Invalid operation...");
        }

        public bool Decode(IKeyInfo key, string encoded, out string text)
        {
            throw new Exception("Invalid operation...");
        }

        public bool Decode(IKeyInfo key, byte[] encoded, out string text)
        {
            throw new Exception("Invalid operation...");
        }

        public bool Decode(IKeyInfo key, string encoded, out byte[] data)
        {
            throw new Exception("Invalid operation...");
        }

        public bool Decode(IKeyInfo key, byte[] encoded, out byte[] data)
        {
            throw new Exception("Invalid operation...");
        }
        #endregion

        #region IForwardChain Members

        /// <summary>
        /// Always null; the setter discards any value assigned.
        /// </summary>
        public IResTransformer Transformer
        {
            get { return null; }
            set {;}
        }

        /// <summary>
        /// No type change is possible at the end of the chain, so null is returned instead of a
        /// chain.
        /// </summary>
        public IForwardChain ChangeType()
        {
            return null;
        }

        #endregion
    }
}
