/*
 * Serves the same shared implementation under the second contract; HandleException builds the same
 * chain text but raises a plain FaultException instead of an HTTP 400 status.
 */
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class PostTagService2 : PostTagServiceImpl, IPostTagService2
    {
        internal override void HandleException(Exception e)
        {
            var message = "";
            while (e != null)
            {
                message += e.GetType().Name + "\r\n";
                message += e.Message + "\r\n";
                e = e.InnerException;
            }
            // The fault sets no HTTP status; the chain text becomes the fault's reason.
            throw new FaultException(message);
        }
    }
}
