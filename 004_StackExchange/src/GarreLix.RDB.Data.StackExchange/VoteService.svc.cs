/*
 * Two WCF services share VoteServiceImpl and differ only in how HandleException turns a caught
 * exception into a fault. Each walks the exception and its inner chain, writing each level's type
 * name and message, then throws. VoteService sends that text as an HTTP 400 web fault, and
 * VoteService2 as a plain FaultException.
 */
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System;

namespace GarreLix.RDB.Data.StackExchange
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class VoteService : VoteServiceImpl, IVoteService
    {
        internal override void HandleException(Exception e)
        {
            string msg = "";
            // Outermost exception first: one wrapper with one inner exception gives four lines of
            // text.
            while ((e != null))
            {
                msg = (msg + (e.GetType().Name + "\r\n"));
                msg = (msg + (e.Message + "\r\n"));
                e = e.InnerException;
            }
            // Every exception maps to 400, whatever its type.
            throw new WebFaultException<string>(msg, System.Net.HttpStatusCode.BadRequest);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class VoteService2 : VoteServiceImpl, IVoteService2
    {
        internal override void HandleException(Exception e)
        {
            string msg = "";
            while (e != null)
            {
                msg = msg + (e.GetType().Name) + "\r\n";
                msg = msg + (e.Message) + "\r\n";
                e = e.InnerException;
            }
            // The same text, but sent with no HTTP status code.
            throw new FaultException(msg);
        }
    }
}
