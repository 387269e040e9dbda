using GarreLix.RDB.Data.StackExchange;
using System.Web;
using System.Web.Mvc;

namespace GarreLix.RDB.View.Controllers
{
    /// <summary>
    /// Tag MVC Controller
    /// </summary>
    public class TagController : StackExchangeBaseController
    {
        #region ViewActions

        #region Filter-Disabled Views
        /// <summary>
        /// Entry Binder Value for `ItemSet` View
        /// </summary>
        /// <returns>`ItemSet` View</returns>
        public ActionResult MainView()
        {
            var ctx = InitCallContext();

            ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Tags");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = ctx.ToJson();

            return View();
        }
        /// <summary>
        /// Entry Binder Element for `QueryComposer` View
        /// </summary>
        /// <returns>`QueryComposer` View</returns>
        public ActionResult QueryComposer()
        {
            var ctx = InitCallContext();

            ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Tags");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = ctx.ToJson();

            return View();
        }
        #endregion Filter-Disabled Views

        #region Filter-Enabled Views
        /// <summary>
        /// Entry Binder Element for `ItemSet` View
        /// </summary>
        /// <returns>`ItemSet` View</returns>
        public ActionResult MainFilteredView(string filter)
        {
            var ctx = InitCallContext();

            ViewBag.Header = string.Format(Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Tags");
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = ctx.ToJson();

            return View("MainView");
        }
        #endregion

        #region Local-Filtered Views
        /// <summary>
        /// Entry Binder Element for `SelectSet` View
        /// </summary>
        /// <returns>`SelectSet` View</returns>
        public ActionResult SelectView(string filter)
        {
            var ctx = InitCallContext();

            ViewBag.Header = string.Format(Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Tags");
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = ctx.ToJson();

            return View();
        }
        #endregion

        #region Filter-Disabled Views
        /// <summary>
        /// Entry Binder Element for `Select2Set` View
        /// </summary>
        /// <returns>`Select2Set` View</returns>
        public ActionResult EditView()
        {
            var ctx = InitCallContext();

            ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "Tags");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = ctx.ToJson();

            return View();
        }
        #endregion Filter-Disabled Views

        #region Filter-Enabled Views
        /// <summary>
        /// Entry Binder Element for `Select2Set` View
        /// </summary>
        /// <returns>`Select2Set` View</returns>
        public ActionResult EditFilteredView(string filter)
        {
            var ctx = InitCallContext();

            ViewBag.Header = string.Format(Resources.ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "Tags");
            ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
            ViewBag.Filter = filter;
            ViewBag.Context = ctx.ToJson();

            return View("EditView");
        }
        #endregion
        #endregion

        #region EditorViewActions
        /// <summary>
        /// Entry Binder Value for entity VIEW
        /// </summary>
        /// <returns>`Tag Entity` View</returns>
        public ActionResult EntityView()
        {
            var ctx = InitCallContext();

            ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Tag");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = ctx.ToJson();

            return View();
        }

        /// <summary>
        /// Entry Binder Element for entity "post new" framework
        /// </summary>
        /// <returns>`Tag Entity` form View</returns>
        public ActionResult NewEntity()
        {
            var ctx = InitCallContext();

            ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "Tag");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Context = ctx.ToJson();

            return View();
        }

        /// <summary>
        /// Entry Binder Element for single entity `загрузка`
        /// </summary>
        /// <returns>Load `Tag Entity` View</returns>
        public ActionResult LoadEntityView(int Id)
        {
            var ctx = InitCallContext();

            ViewBag.Title = string.Format(Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Tag");
            ViewBag.Header = ViewBag.Title;
            ViewBag.Id = Id;
            ViewBag.Context = ctx.ToJson();

            return View();
        }
        #endregion
    }
}
