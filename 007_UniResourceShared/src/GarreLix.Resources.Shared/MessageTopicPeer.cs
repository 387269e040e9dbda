/*
 * Holds one peer's messaging state: admin flag, user, external IP, message, topic IDs, login time
 * and presence flags. It orders peers so that online ones come first, then by the user's own
 * ordering.
 */
using System;

using GarreLix.Resources.Shared;

namespace GarreLix.Resources.Shared
{
		[Serializable]
		public class MessageTopicPeer : IComparable
        {
            public bool            IsAdmin;
            public SiteUser        User;
            public string          ExternIP = "";
            public string          Message = "";
            public long[]          Topics;
            public DateTime        LoginAt;
            public bool            Online;
            public bool            IsBusy;
            public bool            IsAway;

            /// <summary>
            /// Online peers sort before offline ones, so an online peer against an offline one
            /// gives -1. When both have the same online status, the order falls back to SiteUser's
            /// comparison.
            /// </summary>
            public int CompareTo(object obj)
            {
                    MessageTopicPeer o = obj as MessageTopicPeer;

                    if (Online == o.Online)
                        return this.User.CompareTo(o.User);

                    if (Online)
                        return -1;

                    return 1;
            }
		}
}
