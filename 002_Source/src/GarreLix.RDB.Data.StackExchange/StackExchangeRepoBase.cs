/*
 * Provides an abstract repository base whose subclasses supply connection, transaction and
 * per-table repository factories, and adds shared change notification and a sort-path display
 * helper. Subscribers live in one static dictionary that every instance shares, guarded by one
 * static lock. OnEntityUpdated snapshots the subscribers and serializes the changed entity to JSON
 * for each subscriber whose filter matches. It delivers that JSON, unsubscribes any client whose
 * delivery threw, and then raises the per-instance EntityUpdated event. GetVisualSorterPath
 * separately flattens a chain of sort tokens into labelled tokens for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
    #region Tables
    #endregion

    #region Bases
    public abstract class StackExchangeRepoBase
    {
        #region Constants
        #endregion

        #region Statics
        // Object for syn locks...
        static object syncRoot = new object();

        // Client Notifiers
        static Dictionary<string, ClientCallback> _clientNotifiers = new Dictionary<string, ClientCallback>();
        internal class ClientCallback
        {
            public IServiceNotificationCallback callback;
            /// <summary>
            /// Entity sets the client wants; null means every set, as tested in
            /// pushChangeNotifications.
            /// </summary>
            public EntitySetType[] types;
        }

        #endregion

        #region Properties
        public string DefaultConnectString { get; set; }
        public abstract StackExchangeRepoBase CreateNewRepo();
        public virtual bool IsRepoUserPersistable
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region Repo Functions
        public abstract void InitOperationContext(CallContext cntx);
        public abstract void OpenRepoConnection(CallContext cntx, string connStr = null);
        public abstract DBInformation GetRepoInformation(CallContext cntx);
        public abstract void RepoCreateDatabase(CallContext cntx);
        public abstract void BeginRepoTransaction(CallContext cntx);
        public abstract void CommitRepoAction(CallContext cntx);
        public abstract void RollbackRepoAction(CallContext cntx);
        public abstract void CloseRepoConnection(CallContext cntx);
        public abstract IRepoSpecs GetRepoSpecs();
        #endregion

        #region Table Functions
        public abstract BadgeRepoBase CreateBadgeRepo();
        public abstract CommentRepoBase CreateCommentRepo();
        public abstract PostHistoryRepoBase CreatePostHistoryRepo();
        public abstract PostHistoryTypeRepoBase CreatePostHistoryTypeRepo();
        public abstract PostRepoBase CreatePostRepo();
        public abstract PostTagRepoBase CreatePostTagRepo();
        public abstract PostTypeRepoBase CreatePostTypeRepo();
        public abstract TagRepoBase CreateTagRepo();
        public abstract UserRepoBase CreateUserRepo();
        public abstract VoteRepoBase CreateVoteRepo();
        public abstract VoteTypeRepoBase CreateVoteTypeRepo();
        #endregion

        #region Callback functions
        /// <summary>
        /// Per-instance event, raised after subscriber callbacks while the static lock is still
        /// held.
        /// </summary>
        public event Action<EntitySetType, int, IDbEntity> EntityUpdated = null;
        /// <summary>
        /// Callbacks and event handlers run synchronously on the caller's thread inside the lock,
        /// so a slow subscriber delays all other notifications and every subscribe or unsubscribe
        /// call until it returns.
        /// </summary>
        public void OnEntityUpdated(EntitySetType SetType, int Status, IDbEntity Entity)
        {
            List<KeyValuePair<string, ClientCallback>> callbacks;
            lock (syncRoot)
            {
                // ToList copies the pairs, so pushChangeNotifications can remove handled entries
                // from its own list without altering the dictionary.
                callbacks = _clientNotifiers.ToList();
                if (callbacks.Count > 0)
                {
                    NotificationCallbacks notification = new NotificationCallbacks
                    {
                        callbacks = callbacks,
                        SetType = SetType,
                        Status = Status,
                        Entity = Entity
                    };
                    pushChangeNotifications(notification);
                }

                if (EntityUpdated != null)
                {
                    EntityUpdated(SetType, Status, Entity);
                }
            }
        }

        #region Notification Routines
        internal class NotificationCallbacks
        {
            public List<KeyValuePair<string, ClientCallback>> callbacks;
            public EntitySetType SetType;
            public int Status;
            public IDbEntity Entity;
        }

        /// <summary>
        /// Returns at once for any state that is not NotificationCallbacks. The list is consumed:
        /// each entry whose body finishes without exception is removed. What remains are clients
        /// whose filter test, serialization or EntityChanged call threw, and those are then
        /// unsubscribed.
        /// </summary>
        private void pushChangeNotifications(object state)
        {
            NotificationCallbacks callbackInfo = state as NotificationCallbacks;
            if ( callbackInfo == null)
            {
                return;
            }
            for (int i = 0; i < callbackInfo.callbacks.Count; i++)
            {
                try
                {

                    if ((callbackInfo.callbacks[i].Value.types == null) || callbackInfo.callbacks[i].Value.types.Contains(callbackInfo.SetType))
                    {
                        string data = null;
                        // Only a status with at least one of the Added, Updated or Deleted bits
                        // sends data. For any other status, data stays null and nothing is sent,
                        // but the client still counts as handled and stays subscribed.
                        if ((callbackInfo.Status & ((int)EntityOpStatus.Added | (int)EntityOpStatus.Updated | (int)EntityOpStatus.Deleted)) != 0)
                        {
                            data = GetEntityData(callbackInfo.SetType, callbackInfo.Entity);
                        }
                        if (data != null)
                        {
                            callbackInfo.callbacks[i].Value.callback.EntityChanged(callbackInfo.SetType, callbackInfo.Status, data);
                        }
                    }
                    // The post-decrement keeps i on the same index after removal, so the entry
                    // that shifted down is not skipped. An exception skips this line, leaving the
                    // entry in the list and i unchanged.
                    callbackInfo.callbacks.RemoveAt(i--);
                }
                catch
                {
                    continue;
                }
            }

            if (callbackInfo.callbacks.Count > 0)
            {
                // Monitor locks are reentrant, so taking syncRoot here does not deadlock when
                // OnEntityUpdated already holds it.
                lock (syncRoot)
                {
                    foreach (var call in callbackInfo.callbacks)
                    {
                        if (_clientNotifiers.ContainsKey(call.Key))
                        {
                            _clientNotifiers.Remove(call.Key);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Stores or replaces the subscription for clientID; passing null for sets subscribes to
        /// every entity set.
        /// </summary>
        public void RepoSubscribeToUpdates(string clientID, IServiceNotificationCallback callback, EntitySetType[] sets)
        {
            lock (syncRoot)
            {
                ClientCallback cb = new ClientCallback { callback = callback, types = sets};
                if (!_clientNotifiers.ContainsKey(clientID))
                {
                    _clientNotifiers.Add(clientID, cb);
                }
                else
                {
                    _clientNotifiers[clientID] = cb;
                }
            }

        }

        /// <summary>
        /// Does nothing if the client is not subscribed.
        /// </summary>
        public void RepoUnsubscribeToUpdates(string clientID)
        {
            lock (syncRoot)
            {
                if (_clientNotifiers.ContainsKey(clientID))
                {
                    _clientNotifiers.Remove(clientID);
                }
            }
        }


        /// <summary>
        /// Each case serializes ShallowCopy(false, true) of the entity with a
        /// DataContractJsonSerializer for its concrete type and decodes the bytes as UTF-8. If the
        /// entity is not the type matching setType, the as cast gives null and the call throws,
        /// which pushChangeNotifications treats as a failed delivery. A set type with no case
        /// returns null, so no callback is made.
        /// </summary>
        private static string GetEntityData(EntitySetType setType, IDbEntity entity)
        {
          switch (setType)
            {
                case EntitySetType.Badge:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Badge));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as Badge).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.Comment:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Comment));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as Comment).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.PostHistory:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PostHistory));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as PostHistory).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.PostHistoryType:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PostHistoryType));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as PostHistoryType).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.Post:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Post));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as Post).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.PostTag:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PostTag));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as PostTag).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.PostType:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PostType));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as PostType).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.Tag:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Tag));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as Tag).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.User:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(User));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as User).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.Vote:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Vote));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as Vote).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
                case EntitySetType.VoteType:
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(VoteType));
                        MemoryStream stream = new MemoryStream();
                        serializer.WriteObject(stream, (entity as VoteType).ShallowCopy(false,true));
                        string data = Encoding.UTF8.GetString(stream.ToArray());
                        return data;
                    }
            }

            return null;
        }
        #endregion
        #endregion


        #region Load / Save
        /// <summary>
        /// No-op unless a subclass overrides it; the same holds for SaveDatabase.
        /// </summary>
        public virtual void LoadDatabase(string dataPath)
        {
        }

        public virtual void SaveDatabase(string dataPath)
        {
        }
        #endregion


        #region Repository Utilities
        #region String Constructors
        /// <summary>
        /// Uses the invariant culture, so separators and digits do not follow the current culture.
        /// The time is written as given, without conversion, and tc is only appended after a space
        /// as a label. The result is year-month-day, 24-hour time and three millisecond digits.
        /// </summary>
        public string FormatRepoDateTime(DateTime dt, string tc = "Utc")
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + tc;
        }
        #endregion
        #region General Query Path Parsing
        /// <summary>
        /// Example: for a path of a table node T, an entity access X whose node follows T, and a
        /// plain member Y, T yields one token with an empty label. X replaces that label with "X"
        /// and sets the prefix to "X.", and Y appends to give "X.Y". The final pass then turns
        /// "X.Y" into MemberAccessFmt applied to X and Y.
        /// </summary>
        public SortToken[] GetVisualSorterPath(SortToken root)
        {
            if (root == null)
            {
                // A null root yields an empty array, not null.
                return new SortToken[0];
            }

            // Output tokens, in path order.
            List<SortToken> list = new List<SortToken>();

            // Tokens created for a chain that has not yet reached a non-entity member; they are
            // removed from list if a table node arrives first.
            List<SortToken> choices = new List<SortToken>();

            SortToken currToken = null;

            string prefix = "";

            // Process
            foreach (SortToken st in root.ForwardPath)
            {
                // A table node starts a new group whose token has an empty label. It is not added
                // to choices, so it always survives, while pending chain tokens are discarded and
                // the prefix resets.
                if (st.Node is CurrTableSortBase)
                {
                    currToken = new SortToken();
                    currToken.DisplayLabel = "";

                    // Remove important sorting crumbs...
                    foreach (SortToken remove in choices)
                    {
                        list.Remove(remove);
                    }
                    choices.Clear();

                    list.Add(currToken);

                    prefix = "";
                    continue;
                }

                // A plain member not reached through an entity access becomes its own token,
                // labelled with the accumulated prefix, and closes any open chain.
                if ((!st.IsEntityAccess) && ((st.PrevBy == null) || (!st.PrevBy.IsEntityAccess)))
                {
                    // Reset
                    SortToken rawToken = new SortToken();
                    rawToken.DisplayLabel = prefix + st.DisplayLabel;
                    rawToken.CurrDir = st.CurrDir;
                    list.Add(rawToken);

                    currToken = null;
                    choices.Clear();
                    continue;
                }

                // Otherwise the member extends a chain, and a chain opened without a table node
                // starts a tentative token.
                if (currToken == null)
                {
                    currToken = new SortToken();
                    currToken.DisplayLabel = st.DisplayLabel;
                    list.Add(currToken);

                    choices.Add(currToken);
                }
                else if (st.Node.PrevBy is CurrTableSortBase)
                {
                    // Directly after the table node, the member's label replaces the empty one.
                    currToken.DisplayLabel = st.DisplayLabel;
                }
                else
                {
                    // Deeper members are joined with dots, which the final pass splits again.
                    currToken.DisplayLabel = currToken.DisplayLabel + "." + st.DisplayLabel;
                }
                // The chain token takes the direction of its latest member.
                currToken.CurrDir = st.CurrDir;

                // A non-entity member ends the chain, so its token is kept; an entity access
                // instead extends the prefix used by later plain members.
                if (!st.IsEntityAccess)
                {
                    choices.Clear();
                }
                else
                {
                    prefix = prefix + st.DisplayLabel + ".";
                }


            }

            for (int i = 0; i < list.Count; i++)
            {
                SortToken st = list[i];
                // Split always returns at least one element, so an empty label stays empty. Labels
                // fold from the right: for "A.B.C", label starts as C, then becomes format(B, C),
                // then format(A, format(B, C)), with the owner as argument 0 and the inner text as
                // argument 1.
                string [] arr = st.DisplayLabel.Split(new char[] { '.' });
                if (arr.Length > 0 )
                {
                    string label = arr[arr.Length - 1];
                    for (int j = 0; j < arr.Length - 1; j++)
                    {
                        label = string.Format(StringResources.MemberAccessFmt, arr[arr.Length - 2 - j], label);
                    }
                    st.DisplayLabel = label;
                }
                // Only the last output token is flagged as the end node.
                if (i == list.Count - 1)
                { 
                    st.IsEndNode = true;
                }
            }

            return list.ToArray();
        }
        #endregion

        #endregion
    }
    #endregion
}
