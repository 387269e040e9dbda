namespace GarreLix.RDB.Data.StackExchange
{
    // The position of a separator in a text, as LexicContext pairs them.
    internal class dg<T1, T2>
    {
        public T1 idx;
        public T2 sep;

        public dg(T1 idx, T2 sep)
        {
            this.idx = idx;
            this.sep = sep;
        }
    }

    internal class di<T1, T2>
    {
        public T1 sep;
        public T2 idx;

        public di(T1 sep, T2 idx)
        {
            this.sep = sep;
            this.idx = idx;
        }
    }
}
