using System.Collections.Generic;
using System.Text;
using GarreLix.RDB.Data.StackExchange;
using System.Web.Mvc;
using System.Web.UI;
using GarreLix.RDB.View.Resources;
using System.Web.Compilation;


namespace GarreLix.RDB.View.Controllers
{
	/// <Summary>
	/// Views for main entity: Post
	/// </Summary>

	public class PostController : StackExchangeBaseController
	{

		//
		// GET: /Post/
		/// <Summary>
		/// List the main entity;
		/// </Summary>
		public ActionResult MainView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Posts");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();

			return View();
		}
		//
		// GET: /Post/QueryComposer
		/// <Summary>
		/// Query composer
		/// </Summary>
		public ActionResult QueryComposer()
		{

			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Posts");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();

			return View();
		}

		//
		// GET: /Post/MainFilteredView
		/// <Summary>
		/// Filtered view of main view
		/// </Summary>
		public ActionResult MainFilteredView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Posts");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();

			return View("MainView");
		}
		//
		// GET: /Post/SelectView
		/// <Summary>
		/// Selected entities view of main view
		/// </Summary>
		public ActionResult SelectView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Posts");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();

			return View();
		}

		//
		// GET: /Post/EditView
		/// <Summary>
		/// Edit main entity page
		/// </Summary>
		public ActionResult EditView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "Posts");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();

			return View();
		}
		//
		// GET: /Post/EditFilteredView
		/// <Summary>
		/// Edit main entity over subset page
		/// </Summary>
		public ActionResult EditFilteredView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "Posts");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();

			return View("EditView");
		}
		//
		// GET: /Post/EntityView
		/// <Summary>
		/// Display entity details.
		/// </Summary>
		public ActionResult EntityView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Post");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();

			return View();
		}
		//
		// GET: /Post/NewEntity
		/// <Summary>
		/// A view to create a new entity
		/// </Summary>
		public ActionResult NewEntity()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "Post");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		//
		// GET: /Post/LoadEntityView/5
		/// <Summary>
		/// A view to display the entity with the given id
		/// </Summary>
		public ActionResult LoadEntityView(int Id)
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Post");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Id = Id;
			ViewBag.Context = context.ToJson();
			return View();
		}
	}
}
