/*
 * Declares entity-side contracts: IDbEntity exposes a settable distinct string, a read-only
 * signature string and a shallow copy taking a state flag; IJointSet builds a join string.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.Data.StackExchange
{
    using System.Security.Cryptography;
    using System.Data.SqlClient;

    using System.ServiceModel;
    using System.ServiceModel.Web;

    using GarreLix.RDB.Data;

    public interface IDbEntity
    {
        string DistinctString { get; set; }
        string SignatureString { get; }

        IDbEntity ShallowCopy(bool preserveState);
    }

    public interface IJointSet
    {
        string NextJoin(string thismember, string psetid);
    }
    

}
#pragma warning restore 1591
