// Stands in for System.ServiceModel.Web.WebFaultException<T> (.NET 4), which Mono's System.ServiceModel.Web lacks: a fault
// carrying the HTTP status the REST endpoint answers with (GarreLix.RDB.View.App_Start.MonoServiceHostFactory turns it into that
// status with the detail as the body).
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebFaultException<T> : FaultException<T>
    {
        public WebFaultException(T detail, HttpStatusCode statusCode) : base(detail) { StatusCode = statusCode; }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
