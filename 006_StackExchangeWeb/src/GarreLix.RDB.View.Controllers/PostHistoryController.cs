/*
 * Each action builds a call context, fills ViewBag with a title, a header and the context
 * serialized to JSON, then renders a view. The actions load no data themselves. The filtered
 * actions also append the filter to the title, pass it on in ViewBag.Filter, and reuse the
 * MainView or EditView template. LoadEntityView also passes the entity Id.
 */
using GarreLix.RDB.Data.StackExchange;
using System.Web;
using System.Web.Mvc;
namespace GarreLix.RDB.View.Controllers
{
    public class PostHistoryController : StackExchangeBaseController
    {
	
	    // GET: PostHistory
	    public ActionResult MainView()
	    {
		    // Each action calls InitCallContext first, because its result is the only source of
		    // the JSON placed in ViewBag.Context.
		    var ctx = InitCallContext();
		    // GetString takes a resource key and a format text. If it returns the text shown,
		    // formatting with "PostHistory" gives "PostHistory View".
		    ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostHistory");
		    ViewBag.Header = ViewBag.Title;
		    // The context reaches the view as a JSON string, not as an object.
		    ViewBag.Context = ctx.ToJson();
	        return View();
	    }
	
	    // GET: PostHistory/QueryComposer
	    public ActionResult QueryComposer()
	    {
		    var ctx = InitCallContext();
		    ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostHistory");
		    ViewBag.Header = ViewBag.Title;
		    ViewBag.Context = ctx.ToJson();
	        return View();
	    }
	
	    // GET: PostHistory/MainFilteredView?filter=...
	    public ActionResult MainFilteredView(string filter)
	    {
		    var ctx = InitCallContext();
		    ViewBag.Header = string.Format(Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "PostHistory");
		    // The filter is appended in parentheses with no space. For example, filter "a" gives
		    // "PostHistory Subset View(a)". A null or empty filter leaves the title equal to the
		    // header.
		    ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
		    ViewBag.Filter = filter;
		    ViewBag.Context = ctx.ToJson();
	        // This renders the MainView template, so that template sees ViewBag.Filter only when
	        // this action runs.
	        return View("MainView");
	    }
	    
	    // GET: PostHistory/SelectView
	    public ActionResult SelectView(string filter)
	    {
		    var ctx = InitCallContext();
		    ViewBag.Header = string.Format(Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "PostHistory");
		    ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
		    ViewBag.Filter = filter;
		    ViewBag.Context = ctx.ToJson();
	        // Unlike MainFilteredView, this action renders its own SelectView template.
	        return View();
	    }
	
	    // GET : PostHistory/EditView
	    public ActionResult EditView()
	    {
		    var ctx = InitCallContext();
		    ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "PostHistory");
		    ViewBag.Header = ViewBag.Title;
		    ViewBag.Context = ctx.ToJson();
	        return View();
	    }
	    
	    // GET: PostHistory/EditFilteredView?filter=...
	    public ActionResult EditFilteredView(string filter)
	    {
		    var ctx = InitCallContext();
		    ViewBag.Header = string.Format(Resources.ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "PostHistory");
		    // The title is built the same way as in MainFilteredView, but from the "Subset
		    // Operations" format.
		    ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
		    ViewBag.Filter = filter;
		    ViewBag.Context = ctx.ToJson();
	        // The EditView template is shared with EditView, and only this path sets
	        // ViewBag.Filter.
	        return View("EditView");
	    }
	    
	    // GET: PostHistory/EntityView
	    public ActionResult EntityView()
	    {
		    var ctx = InitCallContext();
		    ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostHistory");
		    ViewBag.Header = ViewBag.Title;
		    ViewBag.Context = ctx.ToJson();
	        return View();
	    }
	    
	    // GET: /PostHistory/NewEntity
	    public ActionResult NewEntity()
	    {
		    var ctx = InitCallContext();
		    ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "PostHistory");
		    ViewBag.Header = ViewBag.Title;
		    ViewBag.Context = ctx.ToJson();
	        return View();
	    }
	    
	    // GET: /PostHistory/LoadEntityView/5
	    public ActionResult LoadEntityView(int Id)
	    {
		    var ctx = InitCallContext();
		    ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostHistory");
		    ViewBag.Header = ViewBag.Title;
		    // The Id comes from the URL; for /PostHistory/LoadEntityView/5 it is 5. Because the
		    // parameter is a non-nullable int, a request without a numeric Id fails model binding.
		    ViewBag.Id = Id;
		    ViewBag.Context = ctx.ToJson();
	        return View();
	    }
    }
}
