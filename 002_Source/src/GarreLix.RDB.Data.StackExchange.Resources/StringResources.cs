/*
 * Each static property here reads one piece of text on demand by passing two strings to
 * RDBTextUtils.GetString: a 32-character hexadecimal key and the property's own name wrapped as
 * ?[[Name]]. The class has no fields and does no caching, so every read calls GetString again and
 * returns whatever it yields at that moment. The properties are named in families such as Eq, And,
 * Or, Gt, GtEq, Lt, LtEq, IsNull, IsNotNull, Not, NotEqs, Contains, StartsWith, EndsWith, In,
 * Match, Keywords, TakeAll, First and AtPage, most with Fmt, Brf and Opr members. There are also
 * range words and tips, quote marks, hints and single messages. Every key in the class is
 * distinct, and every bracketed name repeats its property name exactly; new entries should keep
 * both patterns.
 */
using System.Text;
using System.Resources;


namespace GarreLix.RDB.Data.StackExchange.Resources {
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class StringResources {
        
        
        /// <summary>
        ///   查找类似 ?[[HintQ]] 的本地化字符串。
        /// </summary>
        public static string HintQ {
            get {
                // Same shape as every getter below: the key comes first, then the bracketed
                // property name, and nothing is stored between reads.
                return RDBTextUtils.GetString("b31ebfb339eabbd10efdad36545cc16d" , $"?[[HintQ]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[MillisecValHint]] 的本地化字符串。
        /// </summary>
        public static string MillisecValHint {
            get {
                // Belongs with MillisecRangeSpec and MillisecValOutOfRange further down; each has
                // its own key, so editing one leaves the others as they are.
                return RDBTextUtils.GetString("e7d3bf30dc00decd02cfcd8ce3d7e266" , $"?[[MillisecValHint]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[StrValHint]] 的本地化字符串。
        /// </summary>
        public static string StrValHint {
            get {
                // Pairs by name with StrValNumExtHint, but the two are separate lookups with
                // unrelated keys.
                return RDBTextUtils.GetString("9192034d2c1e4aaf2365c2b2bac4a708" , $"?[[StrValHint]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[ValueOutRange]] 的本地化字符串。
        /// </summary>
        public static string ValueOutRange {
            get {
                // This is a different entry from MillisecValOutOfRange: both the key and the
                // bracketed name differ, and callers get whichever property they name.
                return RDBTextUtils.GetString("2633db8d2221682804b90e3870805b14" , $"?[[ValueOutRange]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NumValHint]] 的本地化字符串。
        /// </summary>
        public static string NumValHint {
            get {
                // Pairs by name with NumValNumExtHint. The $ prefix on the second argument has no
                // placeholders, so the argument is a constant string.
                return RDBTextUtils.GetString("61d0d05d4073b68620a8999676779029" , $"?[[NumValHint]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[Table]] 的本地化字符串。
        /// </summary>
        public static string Table {
            get {
                // Pairs by name with View; each returns the GetString result for its own key at
                // the moment of the read.
                return RDBTextUtils.GetString("51c45b795d5d18a3e4e0c37e8b20a141" , $"?[[Table]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[View]] 的本地化字符串。
        /// </summary>
        public static string View {
            get {
                // Has its own key, separate from Table's, so the two strings can change on their
                // own.
                return RDBTextUtils.GetString("4351cfebe4b61d8aa5efa1d020710005" , $"?[[View]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[InvalidListInfoFmt]] 的本地化字符串。
        /// </summary>
        public static string InvalidListInfoFmt {
            get {
                // Ends in Fmt like the operator entries but has no Brf or Opr partner; no other
                // property uses its key.
                return RDBTextUtils.GetString("747688e11d499e5eb77c0e6163794865" , $"?[[InvalidListInfoFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[Warning]] 的本地化字符串。
        /// </summary>
        public static string Warning {
            get {
                // Stands on its own; ForeignObjNullWarning further down is a different lookup with
                // a different key.
                return RDBTextUtils.GetString("0eaadb4fcb48a0a0ed7bc9868be9fbaa" , $"?[[Warning]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[EqFmt]] 的本地化字符串。
        /// </summary>
        public static string EqFmt {
            get {
                // First of the Eq family (EqFmt, EqBrf, EqOpr). Each member has its own key and is
                // read on its own.
                return RDBTextUtils.GetString("9d06adab042af800c13736b90f2fc603" , $"?[[EqFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[EqBrf]] 的本地化字符串。
        /// </summary>
        public static string EqBrf {
            get {
                // Reading this twice calls GetString twice, because nothing in the class keeps the
                // result.
                return RDBTextUtils.GetString("df22f17124884fc51f1ac69d610096ac" , $"?[[EqBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[EqOpr]] 的本地化字符串。
        /// </summary>
        public static string EqOpr {
            get {
                // Its key begins with the same four characters as OpRangeIITip's but differs after
                // that, so the two stay separate lookups.
                return RDBTextUtils.GetString("3afbcd0d6d3e9380a70a90392259c23a" , $"?[[EqOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[AndFmt]] 的本地化字符串。
        /// </summary>
        public static string AndFmt {
            get {
                // And family, together with AndBrf and AndOpr below; the three share no state and
                // can be read in any order.
                return RDBTextUtils.GetString("96eb0fb149ef8f563b255de7f0440e56" , $"?[[AndFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[AndBrf]] 的本地化字符串。
        /// </summary>
        public static string AndBrf {
            get {
                // Has its own key, not shared with AndFmt or AndOpr; changing it affects only this
                // property.
                return RDBTextUtils.GetString("0cc175b9c0f1b6a831c399e269772661" , $"?[[AndBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[OrBrf]] 的本地化字符串。
        /// </summary>
        public static string OrBrf {
            get {
                // This key differs from OrOpr's only in the last character (…ae1b here, …ae1c
                // there). A one-character slip when editing either one would make the two lookups
                // send the same key.
                return RDBTextUtils.GetString("e81c4e4f2b7b93b481e13a8553c2ae1b" , $"?[[OrBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[AndOpr]] 的本地化字符串。
        /// </summary>
        public static string AndOpr {
            get {
                // Completes the And family. Properties are not kept in family order, so find them
                // by name, not by position, when editing.
                return RDBTextUtils.GetString("be5d5d37542d75f93a87094459f76678" , $"?[[AndOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[OrOpr]] 的本地化字符串。
        /// </summary>
        public static string OrOpr {
            get {
                // Ends in …ae1c, one character from OrBrf's …ae1b; keep them apart when copying a
                // getter.
                return RDBTextUtils.GetString("e81c4e4f2b7b93b481e13a8553c2ae1c" , $"?[[OrOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[OrFmt]] 的本地化字符串。
        /// </summary>
        public static string OrFmt {
            get {
                // Completes the Or family with OrBrf and OrOpr above.
                return RDBTextUtils.GetString("827109118f56a978ef0b3cfc9e1a28ed" , $"?[[OrFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[GtFmt]] 的本地化字符串。
        /// </summary>
        public static string GtFmt {
            get {
                // Gt family (GtFmt, GtOpr, GtBrf), kept apart from the GtEq family that follows;
                // all six have distinct keys.
                return RDBTextUtils.GetString("ebc12fbbbbb09ae63c51a6c17b2195a8" , $"?[[GtFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[GtOpr]] 的本地化字符串。
        /// </summary>
        public static string GtOpr {
            get {
                // Second Gt member; its bracketed name is ?[[GtOpr]], matching the property.
                return RDBTextUtils.GetString("c76d0d9d8e7195f78eae2443f7406994" , $"?[[GtOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[GtBrf]] 的本地化字符串。
        /// </summary>
        public static string GtBrf {
            get {
                // Last Gt member; GtEqBrf next is a separate family, not a variant of this one.
                return RDBTextUtils.GetString("cedf8da05466bb54708268b3c694a78f" , $"?[[GtBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[GtEqBrf]] 的本地化字符串。
        /// </summary>
        public static string GtEqBrf {
            get {
                // First of the GtEq family (GtEqBrf, GtEqFmt, GtEqOpr).
                return RDBTextUtils.GetString("0ba64a0dea00947916dfb6a66866e1ca" , $"?[[GtEqBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[GtEqFmt]] 的本地化字符串。
        /// </summary>
        public static string GtEqFmt {
            get {
                // GtEq member whose name ends in Fmt, parallel to GtFmt above but with its own
                // key.
                return RDBTextUtils.GetString("11357c52f0b69ffeed921d662a191cfc" , $"?[[GtEqFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[GtEqOpr]] 的本地化字符串。
        /// </summary>
        public static string GtEqOpr {
            get {
                // Completes the GtEq family.
                return RDBTextUtils.GetString("740878256ccf09fbb903ab9e295068ee" , $"?[[GtEqOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LtFmt]] 的本地化字符串。
        /// </summary>
        public static string LtFmt {
            get {
                // The Lt family (LtFmt, LtOpr, LtBrf) mirrors the Gt family member for member.
                return RDBTextUtils.GetString("28c676db1e03e901aba05a4c79354db4" , $"?[[LtFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LtOpr]] 的本地化字符串。
        /// </summary>
        public static string LtOpr {
            get {
                // Lt member; a distinct key from GtOpr even though the names are parallel.
                return RDBTextUtils.GetString("bed162337d2d0ba675cc49eba7398102" , $"?[[LtOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LtBrf]] 的本地化字符串。
        /// </summary>
        public static string LtBrf {
            get {
                // Completes the Lt family.
                return RDBTextUtils.GetString("d91af6958918af87d6a057c1cdf5b225" , $"?[[LtBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LtEqBrf]] 的本地化字符串。
        /// </summary>
        public static string LtEqBrf {
            get {
                // First of the LtEq family (LtEqBrf, LtEqFmt, LtEqOpr), mirroring GtEq.
                return RDBTextUtils.GetString("d9180594744f870aeefb086982e980bb" , $"?[[LtEqBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LtEqFmt]] 的本地化字符串。
        /// </summary>
        public static string LtEqFmt {
            get {
                // LtEq member; its key is used by no other property.
                return RDBTextUtils.GetString("5f30c4f1eff162ebe5d1409f50416fae" , $"?[[LtEqFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LtEqOpr]] 的本地化字符串。
        /// </summary>
        public static string LtEqOpr {
            get {
                // Completes the LtEq family.
                return RDBTextUtils.GetString("ffaa1c1194694890dc451c78ad90e4bc" , $"?[[LtEqOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[IsNotNullFmt]] 的本地化字符串。
        /// </summary>
        public static string IsNotNullFmt {
            get {
                // The IsNotNull and IsNull families are interleaved from here: IsNotNullFmt,
                // IsNullBrf, IsNullFmt, IsNotNullBrf, IsNotNullOpr, IsNullOpr.
                return RDBTextUtils.GetString("4b0d66eef4c502ad4c9e3501e44c59f4" , $"?[[IsNotNullFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[IsNullBrf]] 的本地化字符串。
        /// </summary>
        public static string IsNullBrf {
            get {
                // IsNull member; check the Not in the name when editing, since the IsNotNull
                // entries sit next to it.
                return RDBTextUtils.GetString("852438d026c018c4307b916406f98c62" , $"?[[IsNullBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[IsNullFmt]] 的本地化字符串。
        /// </summary>
        public static string IsNullFmt {
            get {
                // IsNull member, placed between two IsNotNull-family neighbours.
                return RDBTextUtils.GetString("37dd0997b3a6c038f2d8ed208a2e7584" , $"?[[IsNullFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[IsNotNullBrf]] 的本地化字符串。
        /// </summary>
        public static string IsNotNullBrf {
            get {
                // IsNotNull member; its key differs from IsNullBrf's.
                return RDBTextUtils.GetString("b2d4830d3015c9fcf90487dd43edbb47" , $"?[[IsNotNullBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[IsNotNullOpr]] 的本地化字符串。
        /// </summary>
        public static string IsNotNullOpr {
            get {
                // IsNotNull member; together with IsNotNullFmt and IsNotNullBrf it completes that
                // family.
                return RDBTextUtils.GetString("8b6b02583cbec5745f51eacfd3347388" , $"?[[IsNotNullOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[IsNullOpr]] 的本地化字符串。
        /// </summary>
        public static string IsNullOpr {
            get {
                // Completes the IsNull family.
                return RDBTextUtils.GetString("5a6aa2bd1487509e878ff01ee7ed557b" , $"?[[IsNullOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NotFmt]] 的本地化字符串。
        /// </summary>
        public static string NotFmt {
            get {
                // Not family (NotFmt, NotOpr, NotBrf); NotEqs below is a separate family.
                return RDBTextUtils.GetString("f46c86b3fee2f405d31c664f5c477452" , $"?[[NotFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NotOpr]] 的本地化字符串。
        /// </summary>
        public static string NotOpr {
            get {
                // Not member with its own key.
                return RDBTextUtils.GetString("d529e941509eb9e9b9cfaeae1fe7ca23" , $"?[[NotOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NotBrf]] 的本地化字符串。
        /// </summary>
        public static string NotBrf {
            get {
                // Completes the Not family.
                return RDBTextUtils.GetString("7e6a2afe551e067a75fafacf47a6d981" , $"?[[NotBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NotEqsBrf]] 的本地化字符串。
        /// </summary>
        public static string NotEqsBrf {
            get {
                // First of the NotEqs family (NotEqsBrf, NotEqsFmt, NotEqsOpr).
                return RDBTextUtils.GetString("d4f917633649a3c47c7ab917fa990146" , $"?[[NotEqsBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NotEqsFmt]] 的本地化字符串。
        /// </summary>
        public static string NotEqsFmt {
            get {
                // NotEqs member; read on every access like the rest.
                return RDBTextUtils.GetString("a2c8b6d7b70689afbf22f1ab0dfe748c" , $"?[[NotEqsFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NotEqsOpr]] 的本地化字符串。
        /// </summary>
        public static string NotEqsOpr {
            get {
                // Completes the NotEqs family.
                return RDBTextUtils.GetString("faafafae0e9beafb77bfe653316d2bad" , $"?[[NotEqsOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[OpTypeUnkownFmt]] 的本地化字符串。
        /// </summary>
        public static string OpTypeUnkownFmt {
            get {
                // The bracketed argument repeats the property name exactly as the property spells
                // it, so if either is renamed, change both together.
                return RDBTextUtils.GetString("477ca2e5083740cb4280bf04d52cd84b" , $"?[[OpTypeUnkownFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[ContainsBrf]] 的本地化字符串。
        /// </summary>
        public static string ContainsBrf {
            get {
                // The Contains, StartsWith and EndsWith families are interleaved from here to
                // ContainsOpr; each has Fmt, Brf and Opr members.
                return RDBTextUtils.GetString("4fdeddb85f44ee6ef00c9c40c2c802fe" , $"?[[ContainsBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[EndsWithFmt]] 的本地化字符串。
        /// </summary>
        public static string EndsWithFmt {
            get {
                // EndsWith member; its partners are EndsWithOpr and EndsWithBrf below.
                return RDBTextUtils.GetString("ada578aab1bbce54540b2d7efb2f8ff8" , $"?[[EndsWithFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[StartsWithBrf]] 的本地化字符串。
        /// </summary>
        public static string StartsWithBrf {
            get {
                // StartsWith member; its partners are StartsWithOpr and StartsWithFmt below.
                return RDBTextUtils.GetString("627fcdb6cc9a5e16d657ca6cdef0a6bb" , $"?[[StartsWithBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[EndsWithOpr]] 的本地化字符串。
        /// </summary>
        public static string EndsWithOpr {
            get {
                // EndsWith member with its own key.
                return RDBTextUtils.GetString("feb972f0513d4da2670631692d44def9" , $"?[[EndsWithOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[StartsWithOpr]] 的本地化字符串。
        /// </summary>
        public static string StartsWithOpr {
            get {
                // StartsWith member with its own key.
                return RDBTextUtils.GetString("6f5d40c8e1c57c9b28be0699384bd2b0" , $"?[[StartsWithOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[ContainsFmt]] 的本地化字符串。
        /// </summary>
        public static string ContainsFmt {
            get {
                // Contains member, a partner of ContainsBrf above and ContainsOpr below.
                return RDBTextUtils.GetString("764d3f85d2696c7c1ff006976cb8b7ff" , $"?[[ContainsFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[EndsWithBrf]] 的本地化字符串。
        /// </summary>
        public static string EndsWithBrf {
            get {
                // Completes the EndsWith family.
                return RDBTextUtils.GetString("b5f3729e5418905ad2b21ce186b1c01d" , $"?[[EndsWithBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[StartsWithFmt]] 的本地化字符串。
        /// </summary>
        public static string StartsWithFmt {
            get {
                // Completes the StartsWith family.
                return RDBTextUtils.GetString("9bc1027eb5b47c958832858203e699c6" , $"?[[StartsWithFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[ContainsOpr]] 的本地化字符串。
        /// </summary>
        public static string ContainsOpr {
            get {
                // Completes the Contains family and ends the interleaved run.
                return RDBTextUtils.GetString("857af22f119fefbfa24769ed2ad6d5e7" , $"?[[ContainsOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[Ascending]] 的本地化字符串。
        /// </summary>
        public static string Ascending {
            get {
                // Pairs with Descending below; the two keys are distinct.
                return RDBTextUtils.GetString("cf3fb1ff52ea1eed3347ac5401ee7f0c" , $"?[[Ascending]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[Descending]] 的本地化字符串。
        /// </summary>
        public static string Descending {
            get {
                // Pairs with Ascending above.
                return RDBTextUtils.GetString("e3cf5ac19407b1a62c6fccaff675a53b" , $"?[[Descending]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[DBNotFoundFmt]] 的本地化字符串。
        /// </summary>
        public static string DBNotFoundFmt {
            get {
                // An Fmt entry with no Brf or Opr partner, like UTCTimeFmt, PageNoFmt,
                // MemberAccessFmt and BraceFmt that follow.
                return RDBTextUtils.GetString("95fc0622b6db4b889f3a29b353f2fa3c" , $"?[[DBNotFoundFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[UTCTimeFmt]] 的本地化字符串。
        /// </summary>
        public static string UTCTimeFmt {
            get {
                // Has no partner properties; no other property uses its key.
                return RDBTextUtils.GetString("e1d62cad8ed05b612a15c4fc34b05eea" , $"?[[UTCTimeFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[PageNoFmt]] 的本地化字符串。
        /// </summary>
        public static string PageNoFmt {
            get {
                // This is a different entry from PageSizeFmt and AtPageFmt; each has its own key.
                return RDBTextUtils.GetString("7ebeaf57cc851eee0900c2539ad3c895" , $"?[[PageNoFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[MemberAccessFmt]] 的本地化字符串。
        /// </summary>
        public static string MemberAccessFmt {
            get {
                // Has no partner properties; it is looked up on every read.
                return RDBTextUtils.GetString("e5789ea83a65d2cab1dda575b1dd7ac1" , $"?[[MemberAccessFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[BraceFmt]] 的本地化字符串。
        /// </summary>
        public static string BraceFmt {
            get {
                // Has no partner properties. RightCurlBrkt further down is a separate lookup.
                return RDBTextUtils.GetString("0ea8ca7fd31a162240cf23b399d401c2" , $"?[[BraceFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[ForeignObjNullWarning]] 的本地化字符串。
        /// </summary>
        public static string ForeignObjNullWarning {
            get {
                // This is a different lookup from Warning, with its own key and bracketed name.
                return RDBTextUtils.GetString("a782e8c37ba1ac862f362525b4c00588" , $"?[[ForeignObjNullWarning]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[InOpr]] 的本地化字符串。
        /// </summary>
        public static string InOpr {
            get {
                // In family (InOpr, InFmt, InBrf); the name overlaps no other family.
                return RDBTextUtils.GetString("13b5bfe96f3e2fe411c9f66f4a582adf" , $"?[[InOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[InFmt]] 的本地化字符串。
        /// </summary>
        public static string InFmt {
            get {
                // In member with its own key.
                return RDBTextUtils.GetString("bd89ac316aa65d9dbf05f248fb1bcee3" , $"?[[InFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[InBrf]] 的本地化字符串。
        /// </summary>
        public static string InBrf {
            get {
                // Completes the In family.
                return RDBTextUtils.GetString("8eedf3789f874dd28f3c5cae9e9b64b8" , $"?[[InBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[MatchBrf]] 的本地化字符串。
        /// </summary>
        public static string MatchBrf {
            get {
                // Match family (MatchBrf, MatchFmt, MatchOpr).
                return RDBTextUtils.GetString("9af51bff2227316b1d0ae0594c156ee8" , $"?[[MatchBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[MatchFmt]] 的本地化字符串。
        /// </summary>
        public static string MatchFmt {
            get {
                // Match member; its key is used by no other property.
                return RDBTextUtils.GetString("f1dad285e068e3d282b86156e8f9dc58" , $"?[[MatchFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[MatchOpr]] 的本地化字符串。
        /// </summary>
        public static string MatchOpr {
            get {
                // Completes the Match family.
                return RDBTextUtils.GetString("e3cc92c14a5e6dd1a7d94b6ff634d7fc" , $"?[[MatchOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[KeywordsOpr]] 的本地化字符串。
        /// </summary>
        public static string KeywordsOpr {
            get {
                // Keywords family (KeywordsOpr, KeywordsFmt, KeywordsBrf). Its key begins "feb1",
                // close to EndsWithOpr's "feb9", but the two are distinct.
                return RDBTextUtils.GetString("feb137505e88f4f62bede98317f2948e" , $"?[[KeywordsOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[KeywordsFmt]] 的本地化字符串。
        /// </summary>
        public static string KeywordsFmt {
            get {
                // Keywords member with its own key.
                return RDBTextUtils.GetString("3ccd86ff08849a18a3d7ebd19b8678c8" , $"?[[KeywordsFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[KeywordsBrf]] 的本地化字符串。
        /// </summary>
        public static string KeywordsBrf {
            get {
                // Completes the Keywords family.
                return RDBTextUtils.GetString("5feb7b201aeba1d783cc8af349f02832" , $"?[[KeywordsBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[RightCurlBrkt]] 的本地化字符串。
        /// </summary>
        public static string RightCurlBrkt {
            get {
                // Has no partner properties; read on every access.
                return RDBTextUtils.GetString("276769324a2d5a6a9051f412bf5089e8" , $"?[[RightCurlBrkt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[TakeAllFmt]] 的本地化字符串。
        /// </summary>
        public static string TakeAllFmt {
            get {
                // TakeAll family (TakeAllFmt, TakeAllOpr, TakeAllBrf).
                return RDBTextUtils.GetString("61cdc3a805e9b8295244e37b71259ac0" , $"?[[TakeAllFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[TakeAllOpr]] 的本地化字符串。
        /// </summary>
        public static string TakeAllOpr {
            get {
                // TakeAll member with its own key.
                return RDBTextUtils.GetString("a181a603769c1f98ad927e7367c7aa51" , $"?[[TakeAllOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[TakeAllBrf]] 的本地化字符串。
        /// </summary>
        public static string TakeAllBrf {
            get {
                // Completes the TakeAll family.
                return RDBTextUtils.GetString("a2775fb208ca72c35b0b3cfcb15eb974" , $"?[[TakeAllBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[FirstFmt]] 的本地化字符串。
        /// </summary>
        public static string FirstFmt {
            get {
                // First family (FirstFmt, FirstBrf, FirstOpr).
                return RDBTextUtils.GetString("c84cdbb49c3110c6a6d5e08b05bf79ec" , $"?[[FirstFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[FirstBrf]] 的本地化字符串。
        /// </summary>
        public static string FirstBrf {
            get {
                // First member with its own key.
                return RDBTextUtils.GetString("303231167c0c42c32c03a6692141c3bf" , $"?[[FirstBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[FirstOpr]] 的本地化字符串。
        /// </summary>
        public static string FirstOpr {
            get {
                // Completes the First family.
                return RDBTextUtils.GetString("9d7d12e1a7612fb94e571bbf2f10de22" , $"?[[FirstOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[AtPageBrf]] 的本地化字符串。
        /// </summary>
        public static string AtPageBrf {
            get {
                // AtPage family (AtPageBrf, AtPageOpr, AtPageFmt), with its members split around
                // the PageSize entries.
                return RDBTextUtils.GetString("da5fe65390ec8468fb634623a598e574" , $"?[[AtPageBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[AtPageOpr]] 的本地化字符串。
        /// </summary>
        public static string AtPageOpr {
            get {
                // AtPage member; AtPageFmt comes after the two PageSize entries.
                return RDBTextUtils.GetString("14dce74a354fe7457942ce06d845a623" , $"?[[AtPageOpr]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[PageSizeBrf]] 的本地化字符串。
        /// </summary>
        public static string PageSizeBrf {
            get {
                // PageSize has only Brf and Fmt members; there is no PageSizeOpr, so code built
                // around the Fmt/Brf/Opr triple must not assume one exists here.
                return RDBTextUtils.GetString("50a6a71afb4659b37805cb812efb5829" , $"?[[PageSizeBrf]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[PageSizeFmt]] 的本地化字符串。
        /// </summary>
        public static string PageSizeFmt {
            get {
                // Second and last PageSize member.
                return RDBTextUtils.GetString("ca6d8cc153243153f1bcad93f794dd1f" , $"?[[PageSizeFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[AtPageFmt]] 的本地化字符串。
        /// </summary>
        public static string AtPageFmt {
            get {
                // Completes the AtPage family.
                return RDBTextUtils.GetString("2a18e848e3f6af73d36c361472896eef" , $"?[[AtPageFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[MillisecRangeSpec]] 的本地化字符串。
        /// </summary>
        public static string MillisecRangeSpec {
            get {
                // Belongs with MillisecValHint and MillisecValOutOfRange.
                return RDBTextUtils.GetString("300f07f6bececc3a24e4c478e4b077c1" , $"?[[MillisecRangeSpec]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[MillisecValOutOfRange]] 的本地化字符串。
        /// </summary>
        public static string MillisecValOutOfRange {
            get {
                // Has its own key, separate from ValueOutRange's.
                return RDBTextUtils.GetString("ab9639b9dbac4c2cbabd7b6684642e94" , $"?[[MillisecValOutOfRange]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[NumValNumExtHint]] 的本地化字符串。
        /// </summary>
        public static string NumValNumExtHint {
            get {
                // Extends NumValHint by name; the two are separate lookups.
                return RDBTextUtils.GetString("560a7e9b436bc741feaa0005009dc7c1" , $"?[[NumValNumExtHint]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[StrValNumExtHint]] 的本地化字符串。
        /// </summary>
        public static string StrValNumExtHint {
            get {
                // Extends StrValHint by name; the two are separate lookups.
                return RDBTextUtils.GetString("7ec32d797851869b3ab45e2f70111d91" , $"?[[StrValNumExtHint]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[AddNewListItemFmt]] 的本地化字符串。
        /// </summary>
        public static string AddNewListItemFmt {
            get {
                // Has no partner properties; read on every access.
                return RDBTextUtils.GetString("5f96b5f0e95a109129276e5eafcc34fb" , $"?[[AddNewListItemFmt]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[RightQuoteB]] 的本地化字符串。
        /// </summary>
        public static string RightQuoteB {
            get {
                // The quote entries come as A and B variants, each with a left and a right member:
                // RightQuoteB, RightQuoteA, LeftQuoteA, LeftQuoteB.
                return RDBTextUtils.GetString("f1e3a97a36fffaf198abc8029710c4ca" , $"?[[RightQuoteB]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[RightQuoteA]] 的本地化字符串。
        /// </summary>
        public static string RightQuoteA {
            get {
                // Right member of the A variant; its left partner is LeftQuoteA.
                return RDBTextUtils.GetString("999474cbbbcd09ec1264a2810ff8db77" , $"?[[RightQuoteA]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LeftQuoteA]] 的本地化字符串。
        /// </summary>
        public static string LeftQuoteA {
            get {
                // Left member of the A variant.
                return RDBTextUtils.GetString("32357afd5adb8881f2452999287018d9" , $"?[[LeftQuoteA]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[LeftQuoteB]] 的本地化字符串。
        /// </summary>
        public static string LeftQuoteB {
            get {
                // Left member of the B variant; its right partner is RightQuoteB.
                return RDBTextUtils.GetString("303cbf4e1c967d22d6b655cf00e0975e" , $"?[[LeftQuoteB]]");
            }
        }
        
        /// <summary>
        ///   查找类似 ?[[OpRangeEIWord]] 的本地化字符串。
        /// </summary>
        public static string OpRangeEIWord {
            get {
                // The two letters after OpRange or OpOutRange are each E or I, giving four
                // combinations (EI, II, EE, IE). All four exist for both prefixes, as both Word
                // and Tip: 2 × 4 × 2 = 16 properties, ending at OpRangeEITip.
                return RDBTextUtils.GetString("b6a8820538b489c8b7826d936650385c" , $"?[[OpRangeEIWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpRangeIIWord]] 的本地化字符串。
        /// </summary>
        public static string OpRangeIIWord {
            get {
                // OpRange with II, in the Word form.
                return RDBTextUtils.GetString("ae8e01b072aca46f6b0f5e5eeb3bce63" , $"?[[OpRangeIIWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpRangeEEWord]] 的本地化字符串。
        /// </summary>
        public static string OpRangeEEWord {
            get {
                // OpRange with EE, in the Word form.
                return RDBTextUtils.GetString("2bc368376d299912d2cf499dcb798d19" , $"?[[OpRangeEEWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpRangeIEWord]] 的本地化字符串。
        /// </summary>
        public static string OpRangeIEWord {
            get {
                // OpRange with IE, completing the four OpRange Word entries.
                return RDBTextUtils.GetString("1d0fcafc29b6b0451e6082180d84429e" , $"?[[OpRangeIEWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeIIWord]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeIIWord {
            get {
                // First OpOutRange Word entry, II.
                return RDBTextUtils.GetString("369d8a5a6309a21d01a6155107928b9e" , $"?[[OpOutRangeIIWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeEEWord]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeEEWord {
            get {
                // OpOutRange with EE, in the Word form.
                return RDBTextUtils.GetString("b3a1eb0a61b7e956324352e7ad0ff0e0" , $"?[[OpOutRangeEEWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeEIWord]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeEIWord {
            get {
                // OpOutRange with EI, in the Word form.
                return RDBTextUtils.GetString("5c162fe2bfae537a76cecdf907754579" , $"?[[OpOutRangeEIWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeIEWord]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeIEWord {
            get {
                // OpOutRange with IE, completing the four OpOutRange Word entries.
                return RDBTextUtils.GetString("b840a63db42b5ecfc1afc0eb5963fbaf" , $"?[[OpOutRangeIEWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeIETip]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeIETip {
            get {
                // The Tip entries begin here in mixed order; each matches a Word entry with the
                // same prefix and letters.
                return RDBTextUtils.GetString("e4ee75233c6057b5698f143a90563048" , $"?[[OpOutRangeIETip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpRangeIETip]] 的本地化字符串。
        /// </summary>
        public static string OpRangeIETip {
            get {
                // OpRange IE tip, paired with OpRangeIEWord.
                return RDBTextUtils.GetString("4a6a0a78d761fa8988a6df02938e17a2" , $"?[[OpRangeIETip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeEITip]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeEITip {
            get {
                // OpOutRange EI tip, paired with OpOutRangeEIWord.
                return RDBTextUtils.GetString("523c8b33351f5ec9b14a278d8c8457a3" , $"?[[OpOutRangeEITip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeIITip]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeIITip {
            get {
                // OpOutRange II tip, paired with OpOutRangeIIWord.
                return RDBTextUtils.GetString("9471f7aa65a1203c373e22f0bbd98fc0" , $"?[[OpOutRangeIITip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpOutRangeEETip]] 的本地化字符串。
        /// </summary>
        public static string OpOutRangeEETip {
            get {
                // OpOutRange EE tip, completing the four OpOutRange tips.
                return RDBTextUtils.GetString("1c0c2bebefeaea2cce435c102d2a488e" , $"?[[OpOutRangeEETip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpRangeEETip]] 的本地化字符串。
        /// </summary>
        public static string OpRangeEETip {
            get {
                // OpRange EE tip, paired with OpRangeEEWord.
                return RDBTextUtils.GetString("20ccb8ae2879ffc93b28af2db187736c" , $"?[[OpRangeEETip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpRangeIITip]] 的本地化字符串。
        /// </summary>
        public static string OpRangeIITip {
            get {
                // OpRange II tip. Its key shares its first four characters with EqOpr's but is
                // distinct.
                return RDBTextUtils.GetString("3afb00f8fc9a83ff3eb2f0c1278dfe8a" , $"?[[OpRangeIITip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpRangeEITip]] 的本地化字符串。
        /// </summary>
        public static string OpRangeEITip {
            get {
                // OpRange EI tip, completing the four OpRange tips and the 16 range entries.
                return RDBTextUtils.GetString("f95b74262310395fea52f114bd868ff8" , $"?[[OpRangeEITip]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpNotContainWord]] 的本地化字符串。
        /// </summary>
        public static string OpNotContainWord {
            get {
                // Starts a trio of negated Word entries with OpNotStartWithWord and
                // OpNotEndWithWord.
                return RDBTextUtils.GetString("c3772a57279333a6fffec227ae91c471" , $"?[[OpNotContainWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpNotStartWithWord]] 的本地化字符串。
        /// </summary>
        public static string OpNotStartWithWord {
            get {
                // Second of the negated Word trio, with its own key.
                return RDBTextUtils.GetString("9c2c82f8ff1478a227bf9ba4cba9b3d7" , $"?[[OpNotStartWithWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[OpNotEndWithWord]] 的本地化字符串。
        /// </summary>
        public static string OpNotEndWithWord {
            get {
                // Last of the negated Word trio.
                return RDBTextUtils.GetString("8d9efbd67f1ac3d0040988653c5803e6" , $"?[[OpNotEndWithWord]]");
            }
        }

        /// <summary>
        ///   查找类似 ?[[QueryValueErrorMsgWord]] 的本地化字符串。
        /// </summary>
        public static string QueryValueErrorMsgWord {
            get {
                // Last property in the class. New entries go after it using the same
                // key-plus-bracketed-name pattern and a key not already in use.
                return RDBTextUtils.GetString("0e6a4cf6c0776ee20fb231de9b54a556" , $"?[[QueryValueErrorMsgWord]]");
            }
        }
    }
}
