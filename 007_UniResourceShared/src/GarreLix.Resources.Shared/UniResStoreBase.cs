/*
 * Base for resource stores, holding shared constants, a seed LCID that can be set once, and
 * per-instance MemoryCache and ReaderWriterLockSlim pairs for text and data. Derived stores must
 * call SetupResourceLocks before using the caches or locks, since these start null. The static
 * helpers clean resource strings: NormalizeString strips a leading _T(" wrapper or surrounding
 * quotes, and NormalizeText turns bare LF into CR LF and, on request, decodes backslash-n escapes.
 */
using System;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace GarreLix.Resources.Shared 
{
    public class UniResStoreBase {

        /// <summary>
        /// Byte length of a GUID.
        /// </summary>
        public const int Guid_Length = 16;

        private static int _seedlcid = -1;
        public static int SeedLCID {
            get { return _seedlcid;  }
            // Only an assignment made while the value is still -1 sticks; later sets are ignored,
            // and assigning -1 leaves it unset.
            set { if (_seedlcid == -1) _seedlcid = value; }
        }

        /// <summary>
        /// Byte sizes of Int32 and Int64 values.
        /// </summary>
        public const int INTSTORAGE = 4;
        public const int INT64STORAGE = 8;

        public static object SyncRoot = new object();

        protected MemoryCache text_cache = null;
        protected MemoryCache data_cache = null;
        
        protected ReaderWriterLockSlim text_lock;
        protected ReaderWriterLockSlim data_lock;

        protected TimeSpan cache_expire_time;
        public TimeSpan CacheExpiresIn { get { return cache_expire_time;  } set { cache_expire_time = value;  } }

        protected bool control_concurrency;

        //allow synchronous (by default asynchronous, non-blocking) for task management APIs 
        public bool Sync = false;  

        /// <summary>
        /// Matches either _T followed by an opening parenthesis and a double quote, with optional
        /// spaces between, or any single quote character.
        /// </summary>
        private static Regex _treg = new Regex("_T\\s*\\(\\s*\"|'");

        public virtual bool HasMetaInfo { get { return true;  } }
        public virtual void SetCultures(CultureInfo[] Cultures) { }

        /// <summary>
        /// For input like '  _T("Hello")' the match starts at the first non-blank character. The
        /// prefix is dropped, trailing blanks and ')' are trimmed, and the last character (the
        /// closing quote) is removed, leaving Hello. A match further into the string returns the
        /// input unchanged.
        /// </summary>
        public static match_str NormalizeString(string instr) {

            match_str e = new match_str();

            Match m = _treg.Match(instr);
            if ( m.Success ) {
                int i=0;
                // A successful match guarantees a non-blank character exists, so this scan stops
                // before the end; empty input never reaches it.
                char c=instr[i];
                while (c == ' ' || c=='\t' || c=='\r' || c=='\n')
                    c=instr[++i];
                if (m.Index == i) {

                    instr = instr.Substring(m.Index+m.Length);
                    instr = instr.TrimEnd();
                    e.str = instr.TrimEnd(')');
                    e.str = e.str.TrimEnd();
                    e.str = e.str.Substring(0,e.str.Length-1);
                }
                else
                    e.str = instr;
            }
            else if ( instr.Trim().StartsWith("\"")) {                   
                    // Text that starts with a quote loses whitespace first, then all leading and
                    // trailing double quotes.
                    instr = instr.Trim();
                    e.str = instr.Trim('\"');
            }
            else e.str = instr;
            return e;
        }

        public static string NormalizeText(string text, bool escaped) {
            bool ignore = false;
            return NormalizeText(text,escaped,ref ignore);
        }
        
        /// <summary>
        /// changed is only ever set to true and never reset, so a caller can carry it across
        /// several calls.
        /// </summary>
        public static string NormalizeText(string text, bool escaped,ref bool changed) {

            int newline_pos = text.IndexOf('\n');

            // Returns the text untouched when there is no LF and nothing escaped to decode.
            if ( newline_pos == -1 ) 
                if (!escaped || text.IndexOf("\\n") == -1)
                    return text;

            int offset=0;
            StringBuilder B = new StringBuilder(text);

            while(newline_pos != -1) {
                // Positions come from the original text while B grows, so offset counts the CRs
                // inserted so far; an LF at index 0 always gets one.
                char c = newline_pos>0 ? B[newline_pos+offset-1] : ' ';
                if (c != '\r') {
                    B = B.Insert(newline_pos+offset,'\r');
                    offset ++;
                    if ( !changed )
                        changed = true;
                }

                newline_pos = text.IndexOf('\n',newline_pos+1);
            }

            if (!escaped) return B.ToString();

            if ( changed ) {
                text = B.ToString();
                B = new StringBuilder(text);
            }

            offset = 0;
            // A backslash-n pair is decoded only when preceded by an even number of backslashes,
            // so an escaped backslash before n stays literal.
            int esc = text.IndexOf("\\n");
            while ( esc != -1 ) {
                int i=esc;
                int bkcount = 0;

                while ( i > 0 && text[--i] == '\\' ) bkcount ++;
                if ( bkcount%2 != 0) {
                    esc = text.IndexOf("\\n",esc+2);
                    continue;
                }

                B = B.Remove(esc+offset,2);
                B = B.Insert(esc+offset,'\n');
                char pc = esc > 0 ? text[esc-1] : ' ';
                // For a literal \r\n, the preceding backslash-r pair also becomes CR: a\r\nb
                // becomes a, CR, LF, b, while a lone \n becomes LF only.
                if ( esc+offset >= 2 && pc == 'r' && text[esc-2] == '\\' ) {

                    i=esc-2;
                    bkcount = 0;
                    while ( i+offset > 0 && text[--i] == '\\' ) bkcount ++;
                    if (bkcount%2 == 0){
                        B = B.Remove(esc+offset-2,2);
                        B = B.Insert(esc+offset-2,'\r');
                        offset--;
                    }

                }

                if ( !changed ) changed = true;
                // Each decoded pair shortens B by one character relative to text.
                offset--;
                esc = text.IndexOf("\\n",esc+2);
            }
            
            return B.ToString();
        }


        public string GetInstallPath() {

            string asm_path = Assembly.GetExecutingAssembly().CodeBase.Substring(8);

            int l = asm_path.LastIndexOf('/');
            asm_path = asm_path.Substring(0,l);

            return asm_path;

        }

        /// <summary>
        /// Default cache lifetime is 20 minutes.
        /// </summary>
        protected void SetupResourceLocks() {
            SetupResourceLocks(TimeSpan.FromMinutes(20));
        }

        /// <summary>
        /// Creates the caches and locks used by derived stores and records the expiry exposed
        /// through CacheExpiresIn.
        /// </summary>
        protected void SetupResourceLocks(TimeSpan cache_expires) {
            text_cache = new System.Runtime.Caching.MemoryCache("text_cache");
            data_cache = new System.Runtime.Caching.MemoryCache("text_cache");
            text_lock = new ReaderWriterLockSlim();
            data_lock = new ReaderWriterLockSlim();
            cache_expire_time = cache_expires;
        }

    }

}
