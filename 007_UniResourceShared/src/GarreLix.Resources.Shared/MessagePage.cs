/*
 * Builds a message folder tree: each folder links to its topic, root, parent, children and hosted
 * folders, and splits messages into numbered pages.
 */
using System;
using System.Security;
using System.Security.Permissions;

namespace GarreLix.Resources.Shared
{
		[Serializable]
		public class MessagePage
        {
				public  string             Name;
				public  int                Number;
				public  UserMessage[]      Messages;
		}

		[Serializable]
		public class MessageFolderRoot
        {
				public  long               TopicID = -1;
				public  MessageTopic       Topic;
				public  MessageFolder[]    Childs;
		}

		[Serializable]
		public class MessageFolder
        {
				public long   ID = -1;
				public string Name = "default";
				public string Details = "";
				public long TopicID = -1;

				public bool Refresh;
				public MessageFolderRoot Root;
				public MessageTopic Topic;
				public MessageFolder Parent;
				public MessageFolder[] Childs;
				public MessageFolder[] Hosted;

				/// <summary>
				/// Pages hold message arrays; PageSize defaults to 20 messages per page.
				/// </summary>
				public int PageSize = 20;
				public MessagePage[] Pages;

				public MessageFolder()
				{}

				/// <summary>
				/// The named constructor lets a topic create its InBox and OutBox folders with
				/// fixed names.
				/// </summary>
				public MessageFolder(string Name)
				{
						this.Name = Name;
				}
		}
}
