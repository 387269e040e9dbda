/*
 * Serves the shared post-tag implementation as a per-call WCF service and turns each exception
 * passed to HandleException into an HTTP 400 fault that lists the whole exception chain.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class PostTagService : PostTagServiceImpl, IPostTagService
    {
        internal override void HandleException(Exception e)
        {
            var message = "";
            // Works from the outermost exception inward, so one exception wrapping another yields
            // four lines: type, then message, for each.
            while (e != null)
            {
                message += e.GetType().Name + "\r\n";
                message += e.Message + "\r\n";
                e = e.InnerException;
            }
            throw new WebFaultException<string>(message, HttpStatusCode.BadRequest);
        }
    }
}
