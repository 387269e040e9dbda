namespace GarreLix.RDB.Data.StackExchange
{
}
