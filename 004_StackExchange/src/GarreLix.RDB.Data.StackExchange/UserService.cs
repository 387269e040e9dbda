/*
 * Serves the UserServiceImpl operations over WCF and reports an exception passed to
 * HandleException as an HTTP 400 web fault listing the whole exception chain as text.
 */
using System;
using System.Net;

namespace GarreLix.RDB.Data.StackExchange
{
    [System.ServiceModel.ServiceBehavior(
        InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall,
        ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = true
    )]
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]
    public class UserService : UserServiceImpl, IUserService
    {


        /// <summary>
        /// エラー処理を行う。
        /// </summary>
        /// <param name="e">例外。</param>
        internal override void HandleException(Exception e)
        {
            string msg = "";
            // Walks from outer to innermost, so an exception wrapping one inner exception yields
            // four lines: outer type, outer message, inner type, inner message.
            while (e != null)
            {
                msg = msg + e.GetType().Name + "\r\n";
                msg = msg + e.Message + "\r\n";
                e = e.InnerException;
            }

            // Always throws, so HandleException never returns normally.
            throw new System.ServiceModel.Web.WebFaultException<string>(msg, HttpStatusCode.BadRequest);
        }
    }
}
