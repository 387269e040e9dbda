/*
 * Serves the PostType operations of PostTypeServiceImpl over WCF and rethrows each failure as a
 * FaultException whose reason lists every exception in the inner chain.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class PostTypeService2 : PostTypeServiceImpl, IPostTypeService2
    {
        internal override void HandleException(Exception e)
        {
            string msg = "";
            while (e != null)
            {
                msg += e.GetType().Name + "\r\n";
                msg += e.Message + "\r\n";
                e = e.InnerException;
            }
            // Because this always throws, callers of the impl get a fault rather than a null or
            // zero result.
            throw new FaultException(msg);
        }
    }
}
