/*
 * Identifies a resource by its raw id bytes and context id, with an optional score, and can be
 * printed or deep-copied.
 */
using System;

namespace GarreLix.Resources.Shared
{
		[Serializable]
		public class ResItemIndex
        {
            public byte[] resid;
            public long contextId = -1;
            public decimal score = -1;

            /// <summary>
            /// Prints the id bytes as lowercase hex followed by a colon and the context id, e.g.
            /// {0x0A,0xFF} with context 3 gives "0aff:3".
            /// </summary>
            public override string ToString()
            {
                if (resid == null)
                    return "null";

                return ResIterUIBase.HexEncode(resid) + ":" + contextId;
            }

            /// <summary>
            /// The byte array is copied into a new one, so changing the clone's bytes leaves this
            /// index unchanged.
            /// </summary>
            public ResItemIndex Clone()
            {
                ResItemIndex i = new ResItemIndex();

                i.resid = new byte[resid.Length];
                System.Buffer.BlockCopy(this.resid, 0, i.resid, 0, this.resid.Length);
                i.contextId = this.contextId;
                i.score = this.score;

                return i;
            }
		}
}
