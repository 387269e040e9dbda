/*
 * Exposes one shared comment implementation through two WCF service contracts, each turning an
 * exception into a fault that lists every exception in its inner chain.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Net;

namespace GarreLix.RDB.Data.StackExchange {
    /// <summary>
    /// PerCall gives each request its own instance, so Multiple concurrency shares no instance
    /// state between calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class CommentService : CommentServiceImpl, ICommentService {
        internal override void HandleException(Exception e) {
            string s = "";
            // Walks from outermost to innermost; one exception with one inner yields four lines:
            // outer type, outer message, inner type, inner message.
            while (e != null) {
                s += e.GetType().Name + "\r\n";
                s += e.Message + "\r\n";
                e = e.InnerException;
            }
            // Web callers receive the chain text with HTTP status 400.
            throw new WebFaultException<string>(s, HttpStatusCode.BadRequest);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class CommentService2 : CommentServiceImpl, ICommentService2 {
        internal override void HandleException(Exception e) {
            string s = "";
            while (e != null) {
                s += e.GetType().Name + "\r\n";
                s += e.Message + "\r\n";
                e = e.InnerException;
            }
            // Carries the same text as a generic fault reason, with no HTTP status attached.
            throw new FaultException(s);
        }
    }
}
