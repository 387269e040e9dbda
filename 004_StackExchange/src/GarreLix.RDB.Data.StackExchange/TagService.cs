/*
 * Overrides the inherited exception hook so that any exception becomes an HTTP 400 web fault. The
 * fault body lists each exception in the inner chain as its type name and then its message.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Net;

namespace GarreLix.RDB.Data.StackExchange
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class TagService : TagServiceImpl, ITagService
    {
        internal override void HandleException(Exception e)
        {
            string msg = "";
            // The chain is walked from outermost to innermost, giving two CRLF-ended lines per
            // exception. For example, one wrapped exception yields four lines.
            while (e != null)
            {
                msg += e.GetType().Name + "\r\n";
                msg += e.Message + "\r\n";
                e = e.InnerException;
            }
            throw new WebFaultException<string>(msg, HttpStatusCode.BadRequest);
        }
    }
}
