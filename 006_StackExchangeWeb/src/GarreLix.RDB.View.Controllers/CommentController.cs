/*
 * Prepares the comment pages of the web app. Each action calls InitCallContext, inherited from
 * StackExchangeBaseController, fills ViewBag with a title and header built from a ResourceUtils
 * format string with the entity name put in for {0}, stores the context as JSON in
 * ViewBag.Context, and returns a view. Filtered actions also pass the filter text on and can share
 * the template of their unfiltered counterpart.
 */
namespace GarreLix.RDB.View.Controllers
{
    using GarreLix.RDB.Data.StackExchange;
    using System;
    using System.Linq.Expressions;
    using System.Web.Mvc;
    using GarreLix.RDB.View.Resources;
	
    public class CommentController : StackExchangeBaseController
    {
        
        #region MainView stuff

        public ActionResult MainView()
        {
            CallContext context = InitCallContext();
            // The plural "Comments" fills the {0} slot, and the header is then set to the same
            // text so the page heading and title match.
            ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), ("Comments"));
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        /// <summary>
        /// Sets up exactly the same ViewBag values as MainView but renders its own QueryComposer
        /// template.
        /// </summary>
        public ActionResult QueryComposer() 
        {
            CallContext context = InitCallContext();
            ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), ("Comments"));
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult MainFilteredView(string filter)
        {
            CallContext context = InitCallContext();
            ViewBag.Header = String.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), ("Comments"));
            // A filter of "x" gives the header followed directly by "(x)" with no space between; a
            // null or empty filter leaves the title equal to the header.
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = context.ToJson();
            // Renders the MainView template by name, so that page is reused with ViewBag.Filter
            // set, which MainView itself never sets.
            return View("MainView");
        }

        public ActionResult SelectView(string filter)
        {
            CallContext context = InitCallContext();
            ViewBag.Header = String.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), ("Comments"));
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = context.ToJson();
            // Unlike MainFilteredView, this renders its own SelectView template rather than
            // reusing another one.
            return View();
        }
        #endregion
        #region EditView stuff

        public ActionResult EditView()
        {
            CallContext context = InitCallContext();
            ViewBag.Title = String.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), ("Comments"));
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult EditFilteredView(string filter)
        {
            CallContext context = InitCallContext();
            ViewBag.Header = String.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), ("Comments"));
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = context.ToJson();
            // Reuses the EditView template by name, in the same way MainFilteredView reuses
            // MainView.
            return View("EditView");
        }

        #endregion
        #region EntityView stuff

        public ActionResult EntityView()
        {
            CallContext context = InitCallContext();
            // Single-entity pages put the singular "Comment" into the {0} slot.
            ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), ("Comment"));
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        public ActionResult NewEntity()
        {
            CallContext context = InitCallContext();
            ViewBag.Title = String.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), ("Comment"));
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = context.ToJson();
            return View();
        }

        /// <summary>
        /// MVC binds Id from the request; because int is not nullable, a request without an Id
        /// fails binding instead of defaulting to zero.
        /// </summary>
        public ActionResult LoadEntityView(int Id)
        {
            CallContext context = InitCallContext();
            ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), ("Comment"));
            ViewBag.Header = ViewBag.Title;
            // Unlike the other actions, this one passes the numeric Id on to the view.
            ViewBag.Id = Id;
            ViewBag.Context = context.ToJson();
            return View();
        }

        #endregion
    }
}
