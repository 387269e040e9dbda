/*
 * Defines a WCF service contract for signing in, preparing a call context and creating, loading or
 * saving a database. Every operation takes the call context and is also exposed as a JSON POST
 * with a wrapped body, so parameters travel as named members of one object.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed lets bindings that support sessions use them without requiring one.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IStackExchangeService
    {
        /// <summary>
        /// Takes credentials alongside the context and returns a CallContext rather than a flag.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CallContext SignInService(CallContext cntx, CallerCredentials credentials);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CallContext InitializeCallContext(CallContext cntx);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        DBInformation GetDatabaseInfo(CallContext cntx);
        /// <summary>
        /// Create, load and save report their outcome only as a Boolean, with the context as sole
        /// input.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Boolean CreateDatabase(CallContext cntx);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Boolean LoadDatabase(CallContext cntx);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Boolean SaveDatabase(CallContext cntx);
    }
}
