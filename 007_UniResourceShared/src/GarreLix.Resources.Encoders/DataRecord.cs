/*
 * Pairs a transformer with the data it produced, taking the record's type from the transformer's
 * output type; records compare by content and print either as text or as grouped hex.
 */
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GarreLix.Resources.Encoders
{
    public class DataRecord
    {
        public  IResTransformer   op;
        public  object      data;

        /// Get Transformer Output type
        public ResIODataType  type  {get {return op.OutType;}}

        /// <summary>
        /// Records with different output types are unequal; Text records compare as strings, and
        /// any other type is compared as byte arrays, first by length and then byte by byte.
        /// </summary>
        public static bool Equal(DataRecord ra, DataRecord rb)
        {
            if (ra.type != rb.type)
                return false;

            if (ra.type == ResIODataType.Text)
                return (ra.data as string) == (rb.data as string);

            byte[] dataA = ra.data as byte[];
            byte[] dataB = rb.data as byte[];
            if (dataA.Length != dataB.Length)
                return false;
            for (int i = 0; i < dataA.Length; i++)
                if (dataA[i] != dataB[i])
                    return false;
            
            return true;
        }

        public override string ToString()
        {
            if (type == ResIODataType.Text)
                return data as string;

            byte[] bin = data as byte[];

            StringBuilder source_str = new StringBuilder("0x");

            // Each byte prints as two-digit lowercase hex, four bytes per ",0x" group, with a line
            // break every 80 bytes; for example 0A 1B 2C 3D 4E gives 0x0a1b2c3d,0x4e.
            for (int i = 0; i < bin.Length; i++)
            {
                if (i > 0)
                    if (((i % 80) == 0))
                        source_str.Append(",\r\n0x");
                    else if (((i % 4) == 0))
                        source_str.Append(",0x");

                string code = bin[i].ToString("x");

                if (code.Length == 1)
                    code = "0" + code;

                source_str.Append(code);
            }

            return source_str.ToString();
        }
   
    }
}
