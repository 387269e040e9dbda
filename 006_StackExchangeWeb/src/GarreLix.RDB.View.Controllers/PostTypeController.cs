/*
 * Serves the MVC pages for the PostTypes entity. Each action builds a call context with the
 * inherited InitCallContext and passes it to the view as JSON in ViewBag.Context. It also sets the
 * page title and header from a ResourceUtils format string, filled with "PostTypes" or "PostType",
 * and then renders a view. The filtered actions put the filter in ViewBag and append it to the
 * title. Two of them render the MainView or EditView template instead of one of their own.
 */
using System.Web;
using Microsoft.AspNet.SignalR;
using System.Web.Mvc;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View.Resources;
/* User Namespaces */
namespace GarreLix.RDB.View.Controllers
{
    public class PostTypeController : StackExchangeBaseController
	{
		public ActionResult MainView()
		{
			CallContext oContext = InitCallContext();
			// The title is the resource format string with {0} replaced by "PostTypes", so the
			// format shown gives "PostTypes View". The header repeats the title.
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostTypes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = oContext.ToJson();
			return View();
		}

		public ActionResult QueryComposer()
		{
			CallContext oContext = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostTypes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = oContext.ToJson();
			return View();
		}

		public ActionResult MainFilteredView(string filter)
		{
			CallContext oContext = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "PostTypes");
			// The filter is appended in parentheses only when it is non-empty: filter "x" gives
			// "PostTypes Subset View(x)" with no space. A null or empty filter leaves the title
			// equal to the header.
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = oContext.ToJson();
			// Renders the MainView template, so one view serves both the full list and the
			// filtered list, told apart by ViewBag.Filter.
			return View("MainView");
		}

		public ActionResult SelectView(string filter)
		{
			CallContext oContext = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "PostTypes");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = oContext.ToJson();
			return View();
		}

		public ActionResult EditView()
		{
			CallContext oContext = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "PostTypes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = oContext.ToJson();
			return View();
		}

		public ActionResult EditFilteredView(string filter)
		{
			CallContext oContext = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "PostTypes");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = oContext.ToJson();
			// Reuses the EditView template, told apart from the unfiltered page only by
			// ViewBag.Filter and the title.
			return View("EditView");
		}

		public ActionResult EntityView()
		{
			CallContext oContext = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostType");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = oContext.ToJson();
			return View();
		}

		public ActionResult NewEntity()
		{
			CallContext oContext = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "PostType");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = oContext.ToJson();
			return View();
		}

		/// <summary>
		/// Id is bound as a byte, so only values 0 to 255 can bind. It reaches the view through
		/// ViewBag.Id.
		/// </summary>
		public ActionResult LoadEntityView(byte Id)
		{
			CallContext oContext = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostType");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Id = Id;
			ViewBag.Context = oContext.ToJson();
			return View();
		}
	}   

}
