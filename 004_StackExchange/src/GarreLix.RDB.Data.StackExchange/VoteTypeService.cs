/*
 * Two service classes that differ only in how they report failures. Both flatten the whole
 * exception chain into one message; one throws it as an HTTP 400 web fault and the other as a SOAP
 * FaultException.
 */
using GarreLix.RDB.Data.StackExchange;
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.Net;

namespace GarreLix.RDB.Data.StackExchange
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]

    public class VoteTypeService : VoteTypeServiceImpl, IVoteTypeService
    {
        internal override void HandleException(Exception e)
        {
            string message = "";
            // Walks inward through InnerException, outermost first. For an
            // InvalidOperationException "x" wrapping an ArgumentException "y", the message holds
            // the outer type and text lines, then the inner ones, each ending in CRLF.
            while (e != null)
            {
                message += e.GetType().Name + "\r\n";
                message += e.Message + "\r\n";

                e = e.InnerException;
            }

            throw new WebFaultException<string>(message, HttpStatusCode.BadRequest);
        }
    }

    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class VoteTypeService2 : VoteTypeServiceImpl, IVoteTypeService2
    {
        internal override void HandleException(Exception e)
        {
            string message = "";
            while (e != null)
            {
                message += e.GetType().Name + "\r\n";
                message += e.Message + "\r\n";

                e = e.InnerException;
            }

            // A plain FaultException carries the flattened message as the fault reason, with no
            // HTTP status code attached.
            throw new FaultException(message);
        }
    }
}
