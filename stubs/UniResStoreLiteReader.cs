// Stands in for GarreLix.Resources.Storage.UniResStoreLiteReader, the read-only reader of the resource-string
// store ("didxl") of another GarreLix product (UniResource), which is not in this code base nor served by NuGet.
// RDBTextUtils is its only user: Load(path, cultures, preload), GetText(item) and ShutDown().
// The store file read here is plain UTF-8 text, one string a line:   culture<TAB>id<TAB>text
// (an empty culture is the neutral text, LocID 0; lines starting with '#' and empty lines are skipped).
// The store's other operations (editing, projects, messages, paging) are not supported by this replacement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Services.Protocols;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;

namespace GarreLix.Resources.Storage
{
    public class UniResStoreLiteReader : IUniResStore
    {
        private readonly string path;
        private readonly HashSet<int> lcids;
        private Dictionary<string, ResStrItem> texts;

        private UniResStoreLiteReader(string path, CultureInfo[] cultures)
        {
            this.path = path;
            this.lcids = new HashSet<int>(cultures.Select(c => c.LCID));
        }

        /// <summary>
        /// Opens the store at path for the given cultures (the neutral text is always read);
        /// with preload the strings are read now, otherwise on the first GetText.
        /// </summary>
        public static UniResStoreLiteReader Load(string path, CultureInfo[] cultures, bool preload)
        {
            var reader = new UniResStoreLiteReader(path, cultures);
            if (preload)
                reader.ReadTexts();
            return reader;
        }

        private Dictionary<string, ResStrItem> ReadTexts()
        {
            var list = new Dictionary<string, ResStrItem>();
            DateTime modified = File.GetLastWriteTimeUtc(path);
            int lineno = 0;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                lineno++;
                if (line.Length == 0 || line[0] == '#')
                    continue;
                string[] fields = line.Split(new char[] { '\t' }, 3);
                if (fields.Length != 3)
                    throw new FormatException(path + "(" + lineno + "): expected culture<TAB>id<TAB>text");
                int lcid = fields[0].Length == 0 ? 0 : CultureInfo.GetCultureInfo(fields[0]).LCID;
                if (lcid != 0 && !lcids.Contains(lcid))
                    continue;
                ResStrItem itm = new ResStrItem();
                itm.ID = fields[1];
                itm.LocID = lcid;
                itm.Culture = fields[0];
                itm.InitText(fields[2]);
                itm.LastModified = modified;
                list[Key(itm.ID, lcid)] = itm;
            }
            texts = list;
            return list;
        }

        private static string Key(string id, int lcid)
        {
            return id + ":" + lcid;
        }

        /// <summary>The text of itm.ID in culture itm.LocID (0: the neutral text), or null.</summary>
        public ResStrItem GetText(ResItemBase itm)
        {
            Dictionary<string, ResStrItem> list = texts ?? ReadTexts();
            ResStrItem found;
            return list.TryGetValue(Key(itm.ID, itm.LocID), out found) ? found : null;
        }

        /// <summary>Drops the strings read; a later GetText reads the file again.</summary>
        public void ShutDown()
        {
            texts = null;
        }

        private static NotSupportedException NotSupported()
        {
            return new NotSupportedException("UniResStoreLiteReader (stand-in) only reads texts");
        }

        public bool IsEnd { get { throw NotSupported(); } }
        public bool ExternPaging { get { throw NotSupported(); } }
        public bool HasMetaInfo { get { throw NotSupported(); } }
        public string[] FileExtensions { get { throw NotSupported(); } }
        public bool AutoIdleCommit { get { throw NotSupported(); } set { throw NotSupported(); } }
        public void SetCultures(System.Globalization.CultureInfo[] Cultures) { throw NotSupported(); }
        public void SetSchema(string schema) { throw NotSupported(); }
        public LoginStatus LoginStore(string LoginStr) { throw NotSupported(); }
        public void ChangeOnlineStatus(OnlineStatus status) { throw NotSupported(); }
        public LoginStatus ResetAccount(string LoginStr) { throw NotSupported(); }
        public void SyncClient(SoapHttpClientProtocol client) { throw NotSupported(); }
        public void SetProjects(ProjectInfo[] projects, bool Append) { throw NotSupported(); }
        public ProjectInfo UpdateProject(ProjectInfo Project, out DBMessages Msg) { throw NotSupported(); }
        public ProjectInfo[] ListProjects(bool IncludeGlobal, out bool AddProject) { throw NotSupported(); }
        public long[] ListContextSubscription() { throw NotSupported(); }
        public void UpdateContext(bool InclGlobal, out DBMessages msg) { throw NotSupported(); }
        public void UpdateContextSubscription(bool Add, out DBMessages msg) { throw NotSupported(); }
        public void SetCultureFilter(int[] lcids) { throw NotSupported(); }
        public ProjPeer[] ListProjectPeers() { throw NotSupported(); }
        public UserMessage[] DownloadMessages(bool NewOnly, bool OutGoing) { throw NotSupported(); }
        public void UpdateLocalMessages(long[] PubMsgs, long[] UserMsgs) { throw NotSupported(); }
        public UserMessage[] GetReplyMessages(long MsgID) { throw NotSupported(); }
        public string GetUserMessageDetails(long MsgID, bool Delete, ref UserDupMessage[] DupMsgs, out MessageSender[] ForwardChain) { throw NotSupported(); }
        public MessageSender[] GetUserMessageTrace(long MsgID) { throw NotSupported(); }
        public UserMessageTree GetUserMessageTree(long MsgID) { throw NotSupported(); }
        public long[] SendMessage(long[] Receivers, bool Forward, UserMessage Msg) { throw NotSupported(); }
        public void DeleteMessages(long[] IDList) { throw NotSupported(); }
        public StoreMatchState InitPageFrames(IResEnum iter) { throw NotSupported(); }
        public bool GetNextPageFrame(int MaxItems, out ResPageFrame PageFrame, out string PageName, bool? TextOnly) { throw NotSupported(); }
        public ResPageFrame AddPageFrame(string PageName, int lcid, out DBMessages Msg) { throw NotSupported(); }
        public bool ItemExists(int lcid, string ResID, string page) { throw NotSupported(); }
        public int ItemCount(int lcid) { throw NotSupported(); }
        public ResItemBase FirstItem(out byte[] ResID) { throw NotSupported(); }
        public ResItemBase GetNextItem(out byte[] ResID) { throw NotSupported(); }
        public void LookupText(ResStrItem itm) { throw NotSupported(); }
        public ResItemBase GetData(ResItemBase itm) { throw NotSupported(); }
        public void LookupData(ResItemBase itm) { throw NotSupported(); }
        public ResStrItem GetAltTexts(long TextID) { throw NotSupported(); }
        public ResStrItem GetAltTexts(long TextID, long projectId) { throw NotSupported(); }
        public Hashtable GetItemList(ResPageFrame PageFrame, out Hashtable multiples) { throw NotSupported(); }
        public Hashtable GetItemList(ResPageFrame PageFrame, int lcid, out Hashtable multiples) { throw NotSupported(); }
        public Hashtable GetTextList(ResPageFrame PageFrame, out Hashtable multiples) { throw NotSupported(); }
        public Hashtable GetTextList(ResPageFrame PageFrame, int lcid, out Hashtable multiples) { throw NotSupported(); }
        public Hashtable GetDataList(ResPageFrame PageFrame, out Hashtable multiples) { throw NotSupported(); }
        public Hashtable GetDataList(ResPageFrame PageFrame, int lcid, out Hashtable multiples) { throw NotSupported(); }
        public ResItemBase[] CultureListItems(ResItemBase itm) { throw NotSupported(); }
        public int GetDefaultCultureID(byte[] guid) { throw NotSupported(); }
        public void ChangeTextStatus(long TextID, bool Accept, out DBMessages Msg) { throw NotSupported(); }
        public decimal GetVoterScore(long TextID) { throw NotSupported(); }
        public void SetTextResComment(long TextID, string Comment, bool Author) { throw NotSupported(); }
        public TextComment[] GetTextResComments(long TextID) { throw NotSupported(); }
        public void SetTextResSelection(long TextID, bool On) { throw NotSupported(); }
        public void Process(string page, string culture, Hashtable currList, System.Xml.XmlNode n, System.Text.RegularExpressions.Match m, int pos, System.Collections.ArrayList ignored, string oldstring, ref string newstring, ref bool refresh, out DBMessages[] Msgs) { throw NotSupported(); }
        public void AddTextRes(ResStrItem Item, out DBMessages Msg) { throw NotSupported(); }
        public void AddTextResBlock(ResStrItem[] block, out DBMessages[] Msgs) { throw NotSupported(); }
        public void AddTextResLink(byte[] guid, int lcid, long key, ResItemBase item, out DBMessages Msg) { throw NotSupported(); }
        public void AddDataRes(ResBinItemBase Item, out DBMessages Msg) { throw NotSupported(); }
        public void AddDataResBlock(ResBinItem[] block, out DBMessages[] Msgs) { throw NotSupported(); }
        public void InsertTextRes(ResStrItem Item, out DBMessages Msg) { throw NotSupported(); }
        public void InsertResBlock(ResItemBase[] block, out DBMessages[] Msgs) { throw NotSupported(); }
        public void SetContentType(byte[] guid, string contentType, out DBMessages Msg) { throw NotSupported(); }
        public string UpdateResID(ResItemBase Member) { throw NotSupported(); }
        public void RemoveItem(ResItemBase item, bool all, out DBMessages Msg) { throw NotSupported(); }
        public void ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg) { throw NotSupported(); }
        public void SetTextResMonitor(long[] TextID, bool[] On) { throw NotSupported(); }
        public TextMonitor[] ListTextResMonitors() { throw NotSupported(); }
        public void Commit() { throw NotSupported(); }
        public void Abort() { throw NotSupported(); }
        public void Print(string indexfile, string datafile) { throw NotSupported(); }
    }
}
