/*
 * These are the status and notification objects passed around as serializable events. SysEvent
 * packs session, database and error conditions into the bits of one integer, State, and its
 * subclasses add payloads. SysMessage carries project messages and record notifications,
 * AbortMessage carries only status and text, and ServerException flattens exception chains into
 * Msg. RecordNotification.Parse turns a notice's subject and body text into a typed record, and
 * its CompareTo sorts such records. The XmlInclude and SoapInclude attributes let serializers emit
 * the derived types wherever a SysEvent is declared, and the flag properties are ignored, so flags
 * travel only inside State.
 */
using System;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Diagnostics.Contracts;
using System.Runtime.Caching;
using System.Web.Services.Protocols;

namespace GarreLix.Resources.Shared {
    [Serializable]
    [XmlInclude(typeof(SysMessage))]
    [XmlInclude(typeof(AbortMessage))]
    [SoapInclude(typeof(SysMessage))]
    [SoapInclude(typeof(AbortMessage))]
    [SoapInclude(typeof(ServerException))]
    [XmlInclude(typeof(ServerException))]
    public class SysEvent {

        /// <summary>
        /// Bit mask behind every flag property below; each flag owns one bit from 1 to 512. For
        /// example, logged in with an open transaction and pending messages gives 1|4|512 = 517.
        /// </summary>
        public int State = 0;

        public bool Local;

        public string Msg = "";

        public SysEvent() { }
        public SysEvent(string msg) {
            Msg = msg;
        }
        /// <summary>
        /// Copies only State; Msg stays empty and Local stays false.
        /// </summary>
        public SysEvent(SysEvent state_copy) {
            this.State = state_copy.State;
        }
        public SysEvent(SysEvent state_copy, string msg) {
            this.State = state_copy.State;
            this.Msg = msg;
        }

        /// <summary>
        /// Reports a change when the other event is null, has a different runtime type, or differs
        /// in State or Msg. Local is not compared, so two events that differ only there count as
        /// equal.
        /// </summary>
        public virtual bool IsDifferent(SysEvent o) {
            if (o == null) return true;
            if (GetType() != o.GetType()) return true;
            if (State != o.State) return true;
            if (Msg != o.Msg) return true;
            return false;
        }

        //bool positions: 0 - is logined, 1- database open, 2 - is transaction opened

        [XmlIgnore]
        [SoapIgnore]
        public bool IsLogin {
            get { return (State & 1) != 0; }

            // Setting false resets State to 0, clearing every flag and not just bit 1; setting
            // true only ORs in 1.
            set {
                if (value)
                    State = 1 | State;
                else
                    State = 0;
            }
        }

        [XmlIgnore]
        [SoapIgnore]
        public bool DBOpen {
            get { return (State & 2) != 0; }

            // Clearing masks with ~10, which removes bit 2 and bit 8 (DBConnBroken) together; for
            // example, State 11 becomes 1.
            set {
                if (value)
                    State = 2 | State;
                else
                    State = (~10) & State;
            }

        }

        [XmlIgnore]
        [SoapIgnore]
        public bool InTrans {
            get { return (State & 4) != 0; }

            set {
                if (value)
                    State = 4 | State;
                else
                    State = (~4) & State;
            }

        }


        [SoapIgnore]
        [XmlIgnore]
        public bool DBConnBroken {
            get { return (State & 8) != 0; }

            set {
                if (value)
                    State = 8 | State;
                else
                    State = (~8) & State;
            }

        }

        [XmlIgnore]
        [SoapIgnore]
        public bool SessionChanged {
            get { return (State & 16) != 0; }

            set {
                if (value)
                    State = 16 | State;
                else
                    State = (~16) & State;
            }

        }

        [XmlIgnore]
        [SoapIgnore]
        public bool InFatalError {
            // Bit 32; both ServerException constructors set it.
            get { return (State & 32) != 0; }

            set {
                if (value)
                    State = 32 | State;
                else
                    State = (~32) & State;
            }

        }



        [XmlIgnore]
        [SoapIgnore]
        public bool OtherErrors {
            get { return (State & 64) != 0; }

            set {
                if (value)
                    State = 64 | State;
                else
                    State = (~64) & State;
            }

        }


        [SoapIgnore]
        [XmlIgnore]
        public bool TryCommit {
            get { return (State & 128) != 0; }

            set {
                if (value)
                    State = 128 | State;
                else
                    State = (~128) & State;
            }

        }


        [SoapIgnore]
        [XmlIgnore]
        public bool TryRollback {
            get { return (State & 256) != 0; }

            set {
                if (value)
                    State = 256 | State;
                else
                    State = (~256) & State;
            }

        }



        [SoapIgnore]
        [XmlIgnore]
        public bool HasMessages {
            // Bit 512, the highest flag used.
            get { return (State & 512) != 0; }

            set {
                if (value)
                    State = 512 | State;
                else
                    State = (~512) & State;
            }

        }




    }

    /// <summary>
    /// Typed form of a record change notice parsed from message text; ProjectID stays -1 unless the
    /// notice is a disassociation.
    /// </summary>
    [Serializable]
    public class RecordNotification : IComparable {

        public TextRecordModification ChangeType;

        public long ProjectID = -1;

        public string TableName;
        public string GUID;
        public int LCID;
        public DateTime Date;
        public long ArchiveKey;

        /// <summary>
        /// Matches subjects such as "System Notification: Record Descr Changed" or "System
        /// Notification: Record Disassociated with [42]". The x option ignores whitespace in the
        /// pattern, so spaces in the text are matched only by the \s tokens.
        /// </summary>
        static Regex RegSubj = new Regex(
            @"(?xm-s)
            System\s+Notification\s*:\s*Record
            (?:\s+(?<p>Descr))?" +
            @"\s+(?<act>Changed|Removed|Disassociated(?:\s+with)?)" +
            @"(?:\s+\[\s*(?<pid>\d+)\s*\])?",
            RegexOptions.Compiled);

        /// <summary>
        /// Expects Date, Table, GUID, LCID and RecordID entries in that order. Only the 32-digit
        /// hex GUID is case-insensitive, and s lets the greedy date group run across lines before
        /// backtracking to Table.
        /// </summary>
        static Regex RegBody = new Regex(
        @"(?xs-mi)
        Date\s*:\s*(?<date>.+)\s+
        Table\s*:\s*(?<n>\w+)\s+
        GUID\s*:\s*(?i)(?<gid>[0-9a-f]{32})(?-i)\s+
        LCID\s*:\s*(?<lcid>\d+)\s+
        RecordID\s*:\s*(?<recid>\d+)
        ", RegexOptions.Compiled);

        /// <summary>
        /// Returns null when either text fails to match. Otherwise the number and date fields are
        /// parsed from the captured groups, so a value too large for Int32 or Int64 throws
        /// OverflowException.
        /// </summary>
        public static RecordNotification Parse(SysEvent state_copy, string Subject, string Body) {
            Match mSub = RegSubj.Match(Subject);
            Match mBody = RegBody.Match(Body);
            if (!mSub.Success || !mBody.Success) return null;
            RecordNotification e = new RecordNotification();
            string act = mSub.Groups["act"].Value;
            if (act == "Changed") {
                // The p group is captured only when Descr appears, so its capture count separates
                // DescrChanged from TextChanged.
                if (mSub.Groups["p"] == null ||
                    mSub.Groups["p"].Captures.Count == 0)
                    e.ChangeType = TextRecordModification.TextChanged;
                else
                    e.ChangeType = TextRecordModification.DescrChanged;
            } else
                if (act == "Removed")
                    e.ChangeType = TextRecordModification.Deleted;
                else
                    if (act.IndexOf("Disassociated") == 0) {
                    e.ChangeType = TextRecordModification.Disassociated;
                    // The bracketed number is optional in the subject pattern; when it is absent
                    // the group value is empty and Int64.Parse throws FormatException.
                    e.ProjectID = Int64.Parse(mSub.Groups["pid"].Value);
                }
            e.Date = DateTime.Parse(mBody.Groups["date"].Value);
            e.TableName = mBody.Groups["n"].Value;
            e.GUID = mBody.Groups["gid"].Value;
            e.LCID = Int32.Parse(mBody.Groups["lcid"].Value);
            e.ArchiveKey = Int64.Parse(mBody.Groups["recid"].Value);
            return e;
        }

        /// <summary>
        /// Orders by ArchiveKey, then by Date when keys are equal. obj must be a non-null
        /// RecordNotification; otherwise the as-cast yields null and the member access throws
        /// NullReferenceException.
        /// </summary>
        public int CompareTo(object obj) {
            RecordNotification n = obj as RecordNotification;
            if (this.ArchiveKey == n.ArchiveKey) {
                if (this.Date < n.Date) return -1;
                if (this.Date > n.Date) return 1;
                return 0;
            } else {
                if (this.ArchiveKey < n.ArchiveKey) return -1;
                if (this.ArchiveKey > n.ArchiveKey) return 1;
                return 0;
            }
        }

    }



    /// <summary>
    /// contains arbitrary enriched information to pass to Main thread
    /// such as Project changes, Project record locks or unlocks and
    /// record changes (disassociation etc.)
    /// </summary>
    [Serializable]
    public class SysMessage : SysEvent {

        /// <summary>
        /// Project messages for the receiver; null until assigned.
        /// </summary>
        public ProjectMessage[] ProjMsgs;

        /// <summary>
        /// Parsed record notices for the receiver; null until assigned.
        /// </summary>
        public RecordNotification[] RecNotices;

        public SysMessage() {
        }

        public SysMessage(SysEvent state_copy, string msg)
            : base(state_copy, msg) {
        }


    }


    /// <summary>
    /// Adds no fields, so it is told apart from other events only by its runtime type.
    /// </summary>
    [Serializable]
    public class AbortMessage : SysEvent {

        public AbortMessage() {
        }

        public AbortMessage(SysEvent state_copy, string msg)
            : base(state_copy, msg) {
        }

    }

    /// <summary>
    /// contains exceptions and exception conditions
    /// in XML serializable format
    /// </summary>
    [Serializable]
    public class ServerException : SysEvent {

        public ServerException()
            : base() {
            //base constructor sets all bits 0		

            //By default this is fatal error
            this.InFatalError = true;
        }

        /// <summary>
        /// Replaces State with the copy's, then sets the fatal bit again because the copy may lack
        /// it. Msg lists each exception from outermost to innermost as an "Exception: type" line
        /// and a message line; a wrapper with one inner exception yields four lines.
        /// </summary>
        public ServerException(SysEvent state_copy, Exception ex)
            : this() {
            Msg = "";
            State = state_copy.State;
            this.InFatalError = true;
            while (ex != null) {
                this.Msg += "Exception: " + ex.GetType() + "\r\n";
                Msg += ex.Message + "\r\n";
                ex = ex.InnerException;
            }

        }

        /// <summary>
        /// Appends a separator line, then the same per-exception lines, so several failures
        /// accumulate in one Msg; a null ex adds only the separator.
        /// </summary>
        public void Add(Exception ex) {
            Msg += "----------------- next server exception -------------\r\n";
            while (ex != null) {
                this.Msg += "Exception: " + ex.GetType() + "\r\n";
                Msg += ex.Message + "\r\n";
                ex = ex.InnerException;
            }
        }


    }

}
