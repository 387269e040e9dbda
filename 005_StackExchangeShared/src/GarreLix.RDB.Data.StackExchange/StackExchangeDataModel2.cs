#pragma warning disable 1591

namespace GarreLix.RDB.Data.StackExchange {
    using System.Data.SqlClient;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using GarreLix.RDB.Data;

    

}
#pragma warning restore 1591
