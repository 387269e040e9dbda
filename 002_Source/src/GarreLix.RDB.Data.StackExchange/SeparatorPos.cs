namespace GarreLix.RDB.Data.StackExchange
{
    // The position of a separator in a text, as LexicContext pairs them.
    internal class SeparatorPos<T1, T2>
    {
        public T1 idx;
        public T2 sep;

        public SeparatorPos(T1 idx, T2 sep)
        {
            this.idx = idx;
            this.sep = sep;
        }
    }
}
