/*
 * Holds the lexical tokens that the syntax-colouring editor splits its text into, and the
 * field-to-predicate map used for choice lists. A TextToken carries its text, kind, start position
 * and the parser state it last matched. Sync loads that state from a token into a node, the node's
 * SetToken writes node state back into tokens, and Detach hands it on to the following token when
 * one is removed. Tokens compare by Pos, so node token lists sort into text order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// TextBox编辑语法著色使用的一个词元节点
    /// </summary>
    public class TextToken : IComparable<TextToken>
    {
        /// <summary>
        /// 输入模式
        /// </summary>
        public enum EditModeType
        {
            Appending, Inserting, Modifying, Separating, Deleting, DeletingEmpty, BlockParsing
        }
        /// <summary>
        /// 当前的输入模式
        /// </summary>
        public static EditModeType EditMode { get { return _editMode; } set { _editMode = value; } }
        /// <summary>
        /// Each thread keeps its own edit mode; a thread that never sets it reads Appending, the
        /// enum's zero value.
        /// </summary>
        [ThreadStatic]
        private static EditModeType _editMode;
        /// <summary>
        /// 最后一个TOKEN要不要同步到SEED
        /// </summary>
        public static bool SyncLast = false;

        /// <summary>
        /// 词元的类型
        /// </summary>
        public enum Kind
        {
            NA,
            ZeroWidth, Param, LogicOp, Op, Uop, Value, StringValue, BeginGroup, EndGroup,
            LogicNot, Comment, AsynchWait
        }
        /// <summary>
        /// 词元的类型
        /// </summary>
        public Kind TokenType { get { return _tokenType; } set { _tokenType = value; } }
        private Kind _tokenType = Kind.Value;
        /// <summary>
        /// 词元的原始面貌
        /// </summary>
        public string Token_ { get { return AppendBreak ? _token_ + " " : _token_; } set { _token_ = value; } }
        /// <summary>
        /// Stored without the break space; the getter adds one trailing space while AppendBreak is
        /// set, so Size and ChooseFrom count it.
        /// </summary>
        private string _token_ = "";
        /// <summary>
        /// 最后匹配上的语法树词元的ID
        /// </summary>
        public int ParserState = -1;
        /// <summary>
        /// 最后匹配上的语法树词元的所处分支的ID
        /// </summary>
        public int ParserID = -1;
        /// <summary>
        /// 词元冗余帮助文本
        /// </summary>
        public string HelpInfo { get; set; }
        private bool _helpAsAlias = false;
        /// <summary>
        /// 如果设置了，则弹窗选择时同时显示帮助文本
        /// </summary>
        public bool HelpAsAlias { get { return _helpAsAlias; } set { _helpAsAlias = value; } }
        /// <summary>
        /// 生成弹窗选择时所使用的字符串
        /// </summary>
        public string ChooseFrom
        {
            get
            {
                // Token text first, then either every alias joined by ", " or, when there are
                // none, the help text in brackets if HelpAsAlias is set. Example: "and" with
                // aliases AND and And gives "and, AND, And"; with no aliases and help "both" it
                // gives "and (both)". An empty alias array counts as none.
                string chsfrm = Token_;
                if (_alias != null && _alias.Length > 0)
                {
                    chsfrm += ", ";
                    for (int i = 0; i < _alias.Length; i++)
                    {
                        chsfrm += _alias[i];
                        if (i < _alias.Length - 1)
                            chsfrm += ", ";
                    }
                }
                else if (_helpAsAlias && !string.IsNullOrEmpty(HelpInfo))
                    chsfrm += " (" + HelpInfo + ")";
                return chsfrm;
            }
        }
        /// <summary>
        /// 对于word字面词，可以提供同义词词表，如大小写
        /// </summary>
        public string[] Alias { get { return _alias; } set { _alias = value; } }
        private string[] _alias;
        /// <summary>
        /// 匹配的状态
        /// </summary>
        public ExprMatchState ParserMatchState = ExprMatchState.NotMatch;
        /// <summary>
        /// 匹过程里断裂成为孤儿TOKEN的标记
        /// </summary>
        public bool Orphaned = false;
        /// <summary>
        /// 当前TOKEN被左邻打开的
        /// </summary>
        public bool InsertOpen = false;
        /// <summary>
        /// 表达式视线上与树断裂
        /// </summary>
        public bool Disconnected = false;
        /// <summary>
        /// 字面值被编辑过的长度
        /// </summary>
        public int EditedLength = 0;
        /// <summary>
        /// TOKEN后面的断词符
        /// </summary>
        public string Separator = null;
        /// <summary>
        /// TOKEN起始所在的索引
        /// </summary>
        public virtual int Pos { get { return _pos; } set { _pos = value; } }
        private int _pos;
        /// <summary>
        /// TOKEN的宽度
        /// </summary>
        public int Size { get { return TokenType == Kind.ZeroWidth ? 0 : Token_.Length + EditedLength; } }
        /// <summary>
        /// 位置处于节点区域的第一个字面量token被附加上的语法树节点对象
        /// </summary>
        public virtual IExpressionNode ExprNode { get { return _exprNode; } set { _exprNode = value; } }
        /// <summary>
        /// Written only through the ExprNode property; the subclasses below override that property
        /// with a no-op setter, so for them this field stays null and Detach skips the entry
        /// removal.
        /// </summary>
        private IExpressionNode _exprNode = null;
        /// <summary>
        /// 后加断词符标记
        /// </summary>
        public bool AppendBreak = false;
        public int CurrState = -1;
        /// <summary>
        /// 当状态转移匹配后该值记录所转移的分支的ID
        /// </summary>
        public int CurrContextID = -1;
        public bool LeftSkip = true;
        /// <summary>
        /// Cleared by the node's SetToken once a node has claimed the token.
        /// </summary>
        public bool IsNew = true;

        /// <summary>
        /// 关联的数据对象
        /// </summary>
        private WeakReference _dataTag;
        /// <summary>
        /// Held weakly, so the tag does not keep its object alive; reads give null when nothing was
        /// set or the object has been collected.
        /// </summary>
        public object DataTag
        {
            get { return _dataTag != null ? _dataTag.Target : null; }
            set { _dataTag = new WeakReference(value); }
        }

        public TextToken() { }
        public virtual TextToken CreateNew() { return new TextToken(); }

        /// <summary>
        /// Pushes this token's state into the node through SetState and returns that node for
        /// chaining; a null node passes through.
        /// </summary>
        public IExpressionNode Sync(IExpressionNode parser)
        {
            if (parser != null)
                parser.SetState(this);
            return parser;
        }

        private ExpressionResetHandler reseter;
        public void Attach(ExpressionResetHandler reset)
        {
            reseter = reset;
        }
        /// <summary>
        /// Leaves the node's entry list, then the next token takes over this token's parser state,
        /// match state and data tag. The next token is marked Disconnected unless it is the
        /// end-of-input token. The reset callback set by Attach runs last, with this token.
        /// </summary>
        public void Detach(TextToken next)
        {
            if (_exprNode != null)
                _exprNode.Entries.Remove(this);

            if (next != null)
            {
                next.ParserState = this.ParserState;
                next.ParserID = this.ParserID;
                next.ParserMatchState = this.ParserMatchState;

                if (!(next is EOFTextToken))
                    next.Disconnected = true;

                next.DataTag = this.DataTag;
            }

            if (reseter != null)
                reseter(this);
        }

        /// <summary>
        /// Negative positions become 0. Any position from Length - 1 onward appends str; on an
        /// empty token Length - 1 is -1, so it always appends and Insert never gets an out-of-range
        /// index.
        /// </summary>
        public void InsertBlock(int pos, string str)
        {
            if (pos < 0)
                pos = 0;
            if (pos >= Token_.Length - 1)
                Token_ = Token_ + str;
            else
                Token_ = Token_.Insert(pos, str);
        }

        /// <summary>
        /// Clamps pos to 0, then chooses a form that never overruns the string. Example on
        /// "abcdef": pos 2, count 2 gives 4, below 6, so the middle is cut to "abef"; pos 4, count
        /// 5 gives 9, so it truncates to "abcd"; pos 0, count 6 empties it.
        /// </summary>
        public void RemoveBlock(int pos, int count)
        {
            if (pos < 0)
                pos = 0;
            if (pos+count < Token_.Length)  //删除的是中间位置
                Token_ = Token_.Remove(pos, count);
            else if(pos>0)   //删除的是末尾至中间位置
                Token_ = Token_.Substring(0, pos);
            else    //删除的是第一个字符
                Token_ = "";
        }

        /// <summary>
        /// AppendBreak is not copied, but Token_ is read through its getter, so a source break
        /// space arrives as literal text. Alias shares the same array, ExprNode is dropped on
        /// subclasses that ignore it, and HelpInfo, HelpAsAlias, InsertOpen and Disconnected keep
        /// their values.
        /// </summary>
        public void CloneToken(TextToken tk)
        {
            TokenType = tk.TokenType;
            Token_ = tk.Token_;
            Alias = tk.Alias;
            Pos = tk.Pos;
            ExprNode = tk.ExprNode;
            EditedLength = tk.EditedLength;
            Separator = tk.Separator;
            ParserState = tk.ParserState;
            ParserID = tk.ParserID;
            ParserMatchState = tk.ParserMatchState;
            CurrState = tk.CurrState;
            CurrContextID = tk.CurrContextID;
            Orphaned = tk.Orphaned;
            LeftSkip = tk.LeftSkip;
            IsNew = tk.IsNew;
            DataTag = tk.DataTag;
        }

        /// <summary>
        /// Orders by start position, which the node's Entries and Members rely on when they sort; a
        /// null other throws.
        /// </summary>
        public int CompareTo(TextToken other)
        {
            return this.Pos.CompareTo(other.Pos);
        }
    }

    public class UnParsedTextToken : TextToken
    {
        public TextToken Next;
        public UnParsedTextToken() { }
        public override IExpressionNode ExprNode { get { return null; } set { } }
    }

    public class AsyncWaitTextToken : TextToken
    {
        public TextToken Next;
        public AsyncWaitTextToken()
        {
            TokenType = Kind.AsynchWait;
        }
        public override IExpressionNode ExprNode { get { return null; } set { } }
    }
    
    /// <summary>
    /// 输入的末端常规词元
    /// </summary>
    public class EOFTextToken : TextToken
    {
        public EOFTextToken() { }
        /// <summary>
        /// Takes every field that CloneToken copies, except that the override below drops the node
        /// link.
        /// </summary>
        public EOFTextToken(TextToken tk) { CloneToken(tk); }
        public override IExpressionNode ExprNode { get { return null; } set { } }
    }


    /// <summary>
    /// 单域谓语映射对象
    /// </summary>
    public class PredicateMap
    {
        public PredicateMap() { }
        /// <summary>
        /// 创建映射项
        /// </summary>
        /// <param name="setpath">域所在的全路径名称</param>
        /// <param name="setname">域所在的名字</param>
        /// <param name="property">域所在的属性</param>
        /// <param name="name">显示的名称</param>
        /// <param name="pred">谓语</param>
        public PredicateMap(string setpath, string setname, string property, string name, UnitPredicateBase pred = null)
        {
            SetPath_ = setpath;
            SetName_ = setname;
            PropertyName_ = property;
            DisplayLabel = name;
            Predicate = pred;
        }
        /// <summary>
        /// 组和项的全路径名称
        /// </summary>
        public string SetPath_ { get; set; }
        /// <summary>
        /// 组和项的名字
        /// </summary>
        public string SetName_ { get; set; }
        /// <summary>
        /// 属性
        /// </summary>
        public string PropertyName_
        {
            get { return _propName; }
            set { _propName = value; }
        }
        private string _propName = "";
        /// <summary>
        /// 谓语名称
        /// </summary>
        public string DisplayLabel
        {
            get { return _displayLabel; }
            set { _displayLabel = value; }
        }
        private string _displayLabel = "";
        /// <summary>
        /// 谓语名的本地化翻译
        /// </summary>
        public string TranslateLabel
        {
            // Translated once from the property and display names and then cached; a null result
            // is not cached and is looked up again on the next read. The setter discards its
            // value.
            get {
                if (_transLabel == null)
                    _transLabel = LexicContext.TranslateResource(PropertyName_, DisplayLabel);
                return _transLabel;
            }
            set { }
        }
        private string _transLabel = null;
        /// <summary>
        /// 谓语符号
        /// </summary>
        public UnitPredicateBase Predicate { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        private string _description = "";
    }
}
