/*
 * Links a message to a folder; FolderID starts at -1.
 */
using System;

namespace GarreLix.Resources.Shared
{
		[Serializable]
		public class MessageLocalInfo
		{
				public long MsgID;
				public long FolderID = -1;
		}
}
