using System;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
    // ********* Badge *********
    public partial class BadgeRepo : BadgeRepoBase
    {   
    }
}
