/*
 * Declares the contract for a resource store that serves localized texts and binary data. It
 * covers login and account handling, projects, user messages, paged reading of resource items per
 * culture, adding and removing items, scoring and comments, and committing or aborting pending
 * work. Most write operations report their outcome through an out DBMessages value, and the block
 * operations report through an array of them.
 */
using System.Collections;
using System.Web.Services.Protocols;
using GarreLix.Code.Globalization;

namespace GarreLix.Resources.Shared
{
    /// <summary>
    /// Result of InitPageFrames: OK, an empty store, or a culture or store mismatch.
    /// </summary>
    public enum StoreMatchState { OK, Empty, CultureMismatch, StoreMismatch };
    /// <summary>
    ///  Specifies the extent of the applicability of a search result.
    /// </summary>
    public enum MessageDirection { InComing, OutGoing, Both };
    /// <summary>
    /// Provides a common programming interface for implementers for reading and
    /// writing dispersed resource messages.
    /// </summary>
    public interface IUniResStore
    {
        /// <summary>
        /// Read-only flags an implementer exposes about its data and paging.
        /// </summary>
        bool                IsEnd               { get; }
        bool                ExternPaging        { get; }
        bool                HasMetaInfo         { get; }
        string[]            FileExtensions      { get; }
        /// <summary>
        /// Settable, unlike the flags above; it turns committing on idle on or off.
        /// </summary>
        bool                AutoIdleCommit      { get; set; }
        
        /// <summary>
        /// Remote server login and obtain access to the resource.
        /// </summary>
        #region Server/Client method
        void                SetCultures(System.Globalization.CultureInfo[] Cultures);
        void                SetSchema(string schema);
        /// <summary>
        /// LoginStore and ResetAccount both take a single login string and report a LoginStatus.
        /// </summary>
        LoginStatus         LoginStore(string LoginStr);
        void                ChangeOnlineStatus(OnlineStatus status);
        LoginStatus         ResetAccount(string LoginStr);
        void                SyncClient(SoapHttpClientProtocol client);
        void                SetProjects(ProjectInfo[] projects, bool Append);
        ProjectInfo         UpdateProject(ProjectInfo Project, out DBMessages Msg);
        /// <summary>
        /// Alongside the project list, returns a flag through AddProject.
        /// </summary>
        ProjectInfo[]       ListProjects(bool IncludeGlobal, out bool AddProject);
        long[]              ListContextSubscription();
        void                UpdateContext(bool InclGlobal, out DBMessages msg);
        void                UpdateContextSubscription(bool Add, out DBMessages msg);
        void                SetCultureFilter(int[] lcids);
        ProjPeer[]          ListProjectPeers();
        UserMessage[]       DownloadMessages(bool NewOnly, bool OutGoing);
        void                UpdateLocalMessages(long[] PubMsgs, long[] UserMsgs);
        UserMessage[]       GetReplyMessages(long MsgID);
        /// <summary>
        /// Takes the duplicate list by ref, so it can be both read and replaced, and returns the
        /// sender chain of the message through ForwardChain.
        /// </summary>
        string              GetUserMessageDetails(long MsgID, bool Delete, ref UserDupMessage[] DupMsgs, out MessageSender[] ForwardChain);
        MessageSender[]     GetUserMessageTrace(long MsgID);
        UserMessageTree     GetUserMessageTree(long MsgID);
        /// <summary>
        /// Takes receiver IDs and a forward flag, and returns an array of IDs.
        /// </summary>
        long[]              SendMessage(long[] Receivers, bool Forward, UserMessage Msg);
        void                DeleteMessages(long[] IDList);
        #endregion

        /// <summary>
        /// Server side methods - Access Information repository
        /// </summary>
        StoreMatchState     InitPageFrames(IResEnum iter);
        /// <summary>
        /// Returns a bool, with the frame and its page name as outputs; it takes a MaxItems limit,
        /// and TextOnly defaults to null when omitted.
        /// </summary>
        bool                GetNextPageFrame(int MaxItems, out ResPageFrame PageFrame, out string PageName, bool? TextOnly = null);
        ResPageFrame        AddPageFrame(string PageName, int lcid, out DBMessages Msg);
        bool                ItemExists(int lcid, string ResID, string page);
        int                 ItemCount(int lcid);
        /// <summary>
        /// FirstItem and GetNextItem share one shape: the item is returned, and its identifier
        /// comes back as a byte array through ResID.
        /// </summary>
        ResItemBase         FirstItem(out byte[] ResID);
        ResItemBase         GetNextItem(out byte[] ResID);
        ResStrItem          GetText(ResItemBase itm);
        void                LookupText(ResStrItem itm);
        ResItemBase         GetData(ResItemBase itm);
        void                LookupData(ResItemBase itm);
        ResStrItem          GetAltTexts(long TextID);
        ResStrItem          GetAltTexts(long TextID, long projectId);
        /// <summary>
        /// The item, text and data lists each come with and without an lcid, and each returns a
        /// second Hashtable through multiples.
        /// </summary>
        Hashtable           GetItemList(ResPageFrame PageFrame, out Hashtable multiples);
        Hashtable           GetItemList(ResPageFrame PageFrame, int lcid, out Hashtable multiples);
        Hashtable           GetTextList(ResPageFrame PageFrame, out Hashtable multiples);
        Hashtable           GetTextList(ResPageFrame PageFrame, int lcid, out Hashtable multiples);
        Hashtable           GetDataList(ResPageFrame PageFrame, out Hashtable multiples);
        Hashtable           GetDataList(ResPageFrame PageFrame, int lcid, out Hashtable multiples);
        ResItemBase[]       CultureListItems(ResItemBase itm);
        int                 GetDefaultCultureID(byte[] guid);

        /// <summary>
        /// Server side methods
        /// </summary>
        void                ChangeTextStatus(long TextID, bool Accept, out DBMessages Msg);
        /// <summary>
        /// Text-level operations here are keyed by a long TextID.
        /// </summary>
        decimal             GetVoterScore(long TextID);
        void                SetTextResComment(long TextID, string Comment, bool Author);
        TextComment[]       GetTextResComments(long TextID);
        void                SetTextResSelection(long TextID, bool On);
        void                ShutDown();

        /// <summary>
        /// Client side methods - Modify Information repository
        /// </summary>
        void                Process(string page, string culture, Hashtable currList, System.Xml.XmlNode n, System.Text.RegularExpressions.Match m, int pos, System.Collections.ArrayList ignored, string oldstring, ref string newstring, ref bool refresh, out DBMessages[] Msgs);
        /// <summary>
        /// Single-item calls report one DBMessages; the Block variants take arrays and report an
        /// array of messages.
        /// </summary>
        void                AddTextRes(ResStrItem Item, out DBMessages Msg);
        void                AddTextResBlock(ResStrItem[] block, out DBMessages[] Msgs);
        void                AddTextResLink(byte[] guid, int lcid, long key, ResItemBase item, out DBMessages Msg);
        void                AddDataRes(ResBinItemBase Item, out DBMessages Msg);
        void                AddDataResBlock(ResBinItem[] block, out DBMessages[] Msgs);
        void                InsertTextRes(ResStrItem Item,out DBMessages Msg);
        void                InsertResBlock(ResItemBase[] block, out DBMessages[] Msgs);
        void                SetContentType(byte[] guid, string contentType, out DBMessages Msg);
        string              UpdateResID(ResItemBase Member);
        void                RemoveItem(ResItemBase item, bool all, out DBMessages Msg);
        void                ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg);
        void                SetTextResMonitor(long[] TextID, bool[] On);
        TextMonitor[]       ListTextResMonitors();

        /// <summary>
        /// Transactions, Reporting
        /// </summary>
        void                Commit();
        void                Abort();
        /// <summary>
        /// Takes two paths, one for an index file and one for a data file.
        /// </summary>
        void                Print(string indexfile, string datafile);
  }
}
