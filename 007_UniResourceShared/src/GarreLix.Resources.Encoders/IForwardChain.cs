using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GarreLix.Resources.Encoders
{
	/// <summary>
	/// Provides processing state machine operations.
	/// </summary>
	public interface IForwardChain : IResTransformer
	{
        /// <summary>
        /// Get the list of transform operators and the results of their transformations
        /// </summary>
        List<DataRecord> DataSequence
        {
            get;
        }

        /// <summary>
        /// Data transformation direction
        /// </summary>
        ResDataDirection Direction{get;}

        /// <summary>
        /// Transform operator
        /// </summary>
		IResTransformer  Transformer{get;}

        /// <summary>
        /// Change output type if the operator supports it
        /// </summary>
        /// <returns>Transformation chain</returns>
        IForwardChain ChangeType();
	}

    /// <summary>
    /// Allowed I/O Data types,for encoding and decoding
    /// </summary>
    public enum ResIODataType
    {
        Text,       //  String allowed (ASCII or Unicode)
        Binary,     //  Byte arrays ((e.g. UTF-8, MBCS, URL, Base64..))
        NA          //  Unknown or don't care
    };

    /// <summary>
    /// Encoding/decoding direction
    /// </summary>
    public enum ResDataDirection {
        Encoding,   //  Encode data
        Decoding,   //  Decode data
        Noop        //  Invalid operation
    };

    public interface IResTransformer {

        /// Get byte code name
        string ID { get; }

        /// Trace transformation is on/off(development).
        bool TraceOn { get; set; }

        /// Get result from the current transformation
        DataRecord Result { get; }

        /// Input type allows string or byte array
        ResIODataType InType { get; }

        /// Output type allows string or byte array
        ResIODataType OutType { get; }

		bool Encode(IKeyInfo key, string text, out string encoded);

        bool Encode(IKeyInfo key, string text, out byte[] encoded);

        bool Encode(IKeyInfo key, byte[] data, out string encoded);

        bool Encode(IKeyInfo key, byte[] data, out byte[] encoded);

		bool Decode(IKeyInfo key, string encoded, out string text);

        bool Decode(IKeyInfo key, byte[] encoded, out string text);

        bool Decode(IKeyInfo key, string encoded, out byte[] data);

        bool Decode(IKeyInfo key, byte[] encoded, out byte[] data);
    }
}
