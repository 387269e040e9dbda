/*
 * Serves the IBadgeService2 contract from the same BadgeServiceImpl base and attributes as
 * BadgeService, but its HandleException raises a plain FaultException instead of a
 * WebFaultException with an HTTP status.
 */
using System;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

namespace GarreLix.RDB.Data.StackExchange
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class BadgeService2 : BadgeServiceImpl, IBadgeService2
    {

        internal override void HandleException(Exception e)
        {
            string xs = "";
            // Walks from the outermost exception to the innermost one. A null argument leaves the
            // fault reason as an empty string.
            while (e != null)
            {
                xs += e.GetType().Name + "\r\n";
                xs += e.Message + "\r\n";
                e = e.InnerException;
            }
            throw new FaultException(xs);
        }
    }
}
