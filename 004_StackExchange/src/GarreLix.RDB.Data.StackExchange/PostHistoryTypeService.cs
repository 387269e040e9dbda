/*
 * Two WCF service classes share the PostHistoryTypeServiceImpl base and differ only in their
 * HandleException override. Both flatten an exception chain into text; the first throws it as an
 * HTTP 400 web fault, the second as a FaultException.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Net;

namespace GarreLix.RDB.Data.StackExchange
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class PostHistoryTypeService : PostHistoryTypeServiceImpl, IPostHistoryTypeService
    {
        override internal void HandleException(Exception e)
        {
            string msg = "";
            // Walks the InnerException chain outermost first, adding a type-name line and a
            // message line per level; an ArgumentException wrapping a FormatException gives four
            // lines.
            while (e != null)
            {
                msg = msg + e.GetType().Name + "\r\n";
                msg = msg + e.Message + "\r\n";
                e = e.InnerException;
            }

            // The method never returns normally; the collected text becomes the body of a 400 Bad
            // Request response.
            throw new WebFaultException<string>(msg, HttpStatusCode.BadRequest);
        }
    }

    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class PostHistoryTypeService2 : PostHistoryTypeServiceImpl, IPostHistoryTypeService2
    {
        override internal void HandleException(Exception e)
        {
            string msg = "";
            while (e != null)
            {
                msg = msg + e.GetType().Name + "\r\n";
                msg = msg + e.Message + "\r\n";
                e = e.InnerException;
            }

            // Same text, but no HTTP status is set here.
            throw new FaultException(msg);
        }
    }
}
