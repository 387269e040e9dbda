/*
 * Holds one stored filter expression: its ID, display name and text, usage figures, deletion flag
 * and the syntax tree parsed from the text. Init parses ExprString once into FilterExprNode
 * through LexicContext.ParseFilter and stores the parse outcome in ExprError. Until Init runs,
 * ExprError stays true and no tree is set. Any object can be attached through a weak reference.
 */
using System;

namespace GarreLix.RDB.Data.StackExchange
{
    using System.Runtime.CompilerServices;
    /// <summary>
    /// 保存在数据库中的过滤表达式记录
    /// </summary>
    public class FilterExprRecord
    {
        /// <summary>
        /// 过滤表达式的ID
        /// </summary>
        public string FilterExprID { get; set; }
        /// <summary>
        /// 表达式的对用户的可信名字
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 字符串形式的表达式结构
        /// </summary>
        public string ExprString { get; set; }
        /// <summary>
        /// 自首次创建后的被调用执行的次数
        /// </summary>
        private int _usedCount = 0;
        /// <summary>
        /// 最后一次调用执行的时间
        /// </summary>
        private DateTime _lastUsedTime = DateTime.MinValue;
        protected bool _isDeleted = false;
        /// <summary>
        /// 表达式是否能解析并构造树
        /// </summary>
        public bool ExprError = true;
        /// <summary>
        /// 表达式是否初始化
        /// </summary>
        public bool Initialized = false;
        /// <summary>
        /// 该表达式所表示的语法树
        /// </summary>
        public IExpressionNode FilterExprNode { get; set; }
        /// <summary>
        /// 数据记录是否已删除
        /// </summary>
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }
        /// <summary>
        /// 初始化表达式对应的语法树
        /// </summary>
        /// <param name="root"></param>
        public void Init(IExpressionNode root)
        {
            // Once a tree has been parsed, later calls return without parsing again.
            if (Initialized)
                return;
            // An empty expression counts as valid but is never parsed, and Initialized stays
            // false, so each later call repeats this check.
            if (ExprString == "")
            {
                ExprError = false;
                return;
            }
            FilterExprNode = LexicContext.ParseFilter(root, ExprString, out ExprError);
            Initialized = true;
        }

        /// <summary>
        /// Neither usage figure is changed inside this class; callers update them.
        /// </summary>
        public int UsedCount
        {
            get { return _usedCount; }
            set { _usedCount = value; }
        }
        public DateTime LastUsedTime
        {
            get { return _lastUsedTime; }
            set { _lastUsedTime = value; }
        }
        /// <summary>
        /// 关联的数据对象
        /// </summary>
        private WeakReference __dataTag;
        /// <summary>
        /// Yields null when nothing was assigned or the attached object has been collected; the
        /// record never keeps that object alive.
        /// </summary>
        public object __DataTag
        {
            get { return __dataTag != null ? __dataTag.Target : null; }
            set { __dataTag = new WeakReference(value); }
        }
    }
}
