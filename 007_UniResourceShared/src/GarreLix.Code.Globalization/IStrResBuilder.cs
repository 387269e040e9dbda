/*
 * Declares the contract for a string-resource builder, together with the storage kinds it can
 * target and the progress callback signature it raises. Its members cover choosing a storage kind
 * through ResStorageType and SetWriter, and creating, loading or reading a database. They also
 * cover reading and saving items page by page under a culture, and committing or aborting storage.
 * The same contract carries project, context subscription, online status, user messaging and text
 * review members. Remote activity is reported through idle and state events whose delegates take a
 * SysEvent.
 */
using System;
using System.Collections;
using System.Resources;
using System.Xml;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Web;
using System.Web.Services.Protocols;
using GarreLix.Resources.Shared;
using GarreLix.Resources.Encoders;


namespace GarreLix.Code.Globalization
{
    using DataRecord = GarreLix.Resources.Encoders.DataRecord;

    /// <summary>
    /// Total and Percentage are decimals, so fractional progress amounts reach the handler without
    /// being rounded to an integer.
    /// </summary>
    public delegate void IOProgressHandler(string Task, string Unit, decimal Total, decimal Percentage);
    /// <summary>
    /// The numeric codes are given explicitly, so reordering members does not change the values
    /// that stored or cast code sees. Unknown sits below the built-in range 0 to 8, and External
    /// sits far above it at 10000.
    /// </summary>
    public enum ResStorageType
    {
    /*  IUniResStore types  */
        Unknown = -1,
        BplusTree = 0,
        WebMultiUser = 1,
        UniResLite = 2,
        DotNetFileRes = 3,
        DotNetDllRes = 4,
        DotNetFileResX = 5,
        DotNetDllResX = 6,
        Xml = 7,
        WinRTResW = 8,
        External = 10000
    }

    public interface IStrResBuilder
    {
        bool UseFileResource               { get; set; }
        bool AutoIdleCommit                { get; set; }
        bool ExternPaging                  { get; }
        bool HasMetaInfo                   { get; }
         event IOProgressHandler Progress;
        long ContextID                     { get; set; }
        long ProjectID                     { get; set; }
        string DefaultCulture              { get; set; }
        string CurrWorkingDir              { get; set; }
        ResStorageType StorageType         { get; set; }
        string[] FileExtensions            { get; }
        bool IsLoaded                      { get; }
        string DatabaseName                { get; }
        event SvcIdleEventHandler RemoteIdleEvent;
        event SvcStateEventHandler RemoteStateEvent;
        LoginStatus AccStatus              { get; set; }
        /// <summary>
        /// Errors is a non-generic ArrayList, so items come back as object and callers must cast
        /// them.
        /// </summary>
        ArrayList Errors                   { get; }

        string[]     GetFileExtensions(ResStorageType ResType);
        void         SetSound(bool On);
        void         InitPlugins(string config);
        StoreInfo[]  ListStoreInfo();
        void         SetCultures(ACulture[] Cultures);
        void         SetSchema(string schema);
        void         UpdateContext(bool InclGlobal);
        ProjectInfo[]ListProjects(bool IncludeGlobal, out bool AddProject);
        void         SetProjects(ProjectInfo[] projects, bool Append);
        void         SetWriter(ResStorageType storage_type);

        /// <summary>
        /// The four CreateDatabase overloads cover every combination of the erase_old_data flag and
        /// an explicit StoreInfo; the shorter ones leave those choices to the implementation.
        /// </summary>
        void         CreateDatabase(string dbname);
        void         CreateDatabase(string dbname, bool erase_old_data);
        void         CreateDatabase(string dbname, StoreInfo store);
        void         CreateDatabase(string dbname, bool erase_old_data, StoreInfo store);

        void         LoadDatabase(string dbname);
        void         LoadDatabase(string dbname, StoreInfo store);

        void         ReadDatabase(string dbname);
        void         ReadDatabase(string dbname, StoreInfo store);

        void         GenerateIndices(string out_dir, bool create_new, string culture);
        void         ResetAccount(string dbname);
        void         CreatePage(string page_root, string culture);
        void         SyncClient(SoapHttpClientProtocol client);
        void         InitResource();
        bool         InitPage(string page_root, string culture);
        /// <summary>
        /// Both transfer methods pick cultures through an array of numeric LCIDs rather than
        /// culture names, and ExportResources also receives an IResEnum iterator.
        /// </summary>
        void         ImportResources(string in_dbname, ResStorageType src_type, int[] lcids, bool update);
        void         ExportResources(string out_dbname, ResStorageType dest_type, bool create_new, int[] lcids, IResEnum iter, bool update);
        ProjPeer[]   ListProjectPeers();
        /// <summary>
        /// ItemExists is overloaded to accept the culture either as a name or as a numeric LCID.
        /// </summary>
        bool         ItemExists(string culture, string page, string ResID);
        bool         ItemExists(int lcid, string page, string ResID);
        /// <summary>
        /// Process hands results back through its ref parameters: the caller passes in the current
        /// newstring and refresh values and reads the possibly changed ones afterwards.
        /// </summary>
        void         Process(string page, XmlNode n, Match m, int pos, ArrayList ignored, string oldstring, ref string newstring, ref bool refresh);
        void         GetPreprocessed(XmlDocument doc, string page);
        bool         ClosePage();
        void         StorageCommit();
        void         StorageAbort();
        bool         UpdateDefault(string page);
        /// <summary>
        /// textOnly is a nullable bool defaulting to null, which gives a third state beside true
        /// and false. C# compiles default values into each call site, so changing the default here
        /// requires callers to be rebuilt.
        /// </summary>
        string[]     GetPages(string culture, IResEnum iter, out StoreMatchState matchState, bool? textOnly = null);
        /// <summary>
        /// ResTable is passed by ref, so an implementation may replace the table object rather than
        /// just fill it. multiples is an out parameter that the implementation must assign before
        /// returning.
        /// </summary>
        void         LoadPageItems(string page, ref Hashtable ResTable, ArrayList Lookup, out Hashtable multiples, bool? textOnly = null);
        void         LoadPageItems(string culture, string page, ref Hashtable ResTable, ArrayList Lookup, out Hashtable multiples, bool? textOnly=null);
        void         RemovePageItem(ResItemBase strItm, string page, string ResID);
        void         SavePage(string culture, string page, Hashtable ResTable);
        void         UpdateText(ResStrItem strItm);
        void         UpdateData(ResBinItem binItm);
        void         UpdateContentType(ResItemBase ResItem, string ContentType);
        ResItemBase[]ListItems(string page_root, string resID);
        ResStrItem   FindText(string culture, string page, string resID);
        ResItemBase  FindItem(string culture, string page, string resID);
        void         LookupItem(ResItemBase item);
        void         LookupText(ResStrItem item);
        string       GetPageRoot(string page);
        void         SetWorkingDir(string WorkingDir);
        void         Shutdown();
        long[]       ListContextSubscription();
        void         UpdateContextSubscription(bool Add);
        void         ChangeOnlineStatus(OnlineStatus status);
        ProjectInfo  UpdateProject(ProjectInfo Project, out DBMessages Msg);
        UserMessage[]DownloadMessages(bool NewOnly);
        void         UpdateLocalMessages(long[] PubMsgs, long[] UserMsgs);
        UserMessage[]GetReplyMessages(long MsgID);
        UserMessage[]DownloadMessages(bool NewOnly, bool OutGoing);
        /// <summary>
        /// DupMsgs is ref, so the caller supplies an array that may be replaced. ForwardChain is
        /// out and is assigned whenever the method returns normally.
        /// </summary>
        string       GetUserMessageDetails(long MsgID, bool Delete, ref UserDupMessage[] DupMsgs, out MessageSender[] ForwardChain);
        MessageSender[] GetUserMessageTrace(long MsgID);
        UserMessageTree GetUserMessageTree(long MsgID);
        long[]       SendMessage(long[] Receivers, bool Forward, UserMessage Msg);
        void         DeleteMessages(long[] IDList);
        ResStrItem   ListAltTexts(long TextID);
        ResStrItem   ListAltTexts(long TextID, long projectId);
        void         ChangeTextStatus(long TextID, bool Accept, out DBMessages Msg);
        void         SetTextResComment(long TextID, string Comment, bool Author);
        TextComment[]GetTextResComments(long TextID);
        void         ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg);
        TextMonitor[]ListTextResMonitors();
        void         SetTextResMonitor(long[] TextID, bool[] On);
        void         SetTextResSelection(long TextID, bool On);
        decimal      GetVoterScore(long TextID);
        void         FinalCommit(string dbinfo);
        string       UpdateResID(ResItemBase Member);
        void         Print(string indexfile, string datafile);
        bool         HasString(string str, string page);
    }    
}
