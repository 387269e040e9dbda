/*
 * Exposes the same base through the IPostHistoryService2 contract. Errors are turned into a plain
 * WCF FaultException instead of an HTTP 400 web fault.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

#pragma warning disable CS0108, CS0114, CS1591, CS8019

namespace GarreLix.RDB.Data.StackExchange
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall,
   ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    [AspNetCompatibilityRequirements(
    RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class PostHistoryService2
        : PostHistoryServiceImpl, IPostHistoryService2
    {

        internal override void HandleException(Exception e)
        {
            string msg;
            msg = "";
            while (e != null)
            {
                msg += e.GetType().Name + "\r\n";
                msg += e.Message + "\r\n";
                e = e.InnerException;
            }
            // The reason text is built like PostHistoryService's. A null exception still throws,
            // with an empty reason.
            throw new FaultException(msg);

        }
    }
}
