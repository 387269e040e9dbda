using System.Web.Mvc;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.View.Controllers
{
    public abstract class StackExchangeBaseController : Controller
    {
        // the context the page's script passes to the services (ViewBag.Context), in the request's languages
        protected CallContext InitCallContext()
        {
            return new CallContext { AcceptLanguages = Request.Headers["Accept-Language"] };
        }
    }
}
