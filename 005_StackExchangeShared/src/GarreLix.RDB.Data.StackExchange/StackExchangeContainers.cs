#pragma warning disable 1591

namespace GarreLix.RDB.Data.StackExchange
{
}
#pragma warning restore 1591
