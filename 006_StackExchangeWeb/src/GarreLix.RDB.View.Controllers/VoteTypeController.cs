using System;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View.Resources;
using System.Web.Mvc;

namespace GarreLix.RDB.View.Controllers
{
	public class VoteTypeController : StackExchangeBaseController
	{
		#region Main Views

		/// <summary>
		///  This method returns the main view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the main view for 'VoteType'.  The view will display a list of records
		/// with links to view/delete individual records.
		/// </remarks>
		/// <returns>
		///  The response is the main view.
		/// </returns>
		public ActionResult MainView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "VoteTypes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}

		/// <summary>
		///  This method returns the query composer view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the query composer view for 'VoteType'.  It allows the user to build a custom query.
		/// </remarks>
		/// <returns>
		///  The response is the query composer view.
		/// </returns>
		public ActionResult QueryComposer()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "VoteTypes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}

		/// <summary>
		/// This method returns the filtered view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the filtered view for 'VoteType'.  It returns a list of records
		/// with links to view/delete individual records.
		/// </remarks>
		/// <param name="filter">The VoteTypes filter (LINQ expression format).</param>
		/// <returns>
		/// The response is the filtered view.
		/// </returns>
		public ActionResult MainFilteredView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "VoteTypes");
			ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			return View("MainView");
		}

		/// <summary>
		///  This method returns the select view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the select view for 'VoteType'.  The view will display a list of records
		/// as hyperlinks which will post values back to the calling form.  There will also be a filter applied which
		/// will only return a subset of data.
		/// </remarks>
		/// <param name="filter">The VoteType filter (LINQ expression format).</param>
		/// <returns>
		///  The response is the select view.
		/// </returns>
		public ActionResult SelectView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "VoteTypes");
			ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			return View();
		}

		/// <summary>
		///  This method returns the edit view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the edit view for 'VoteType'.  The view will display a list of records
		/// with links to edit/delete individual records.  The edit view allows the user to edit/delete
		/// individual records.
		/// </remarks>
		/// <returns>
		///  The response is the edit view.
		/// </returns>
		public ActionResult EditView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "VoteTypes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}

		/// <summary>
		///  This method returns the filtered edit view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the edit view for 'VoteType'.  The view will display a list of records
		/// with links to edit/delete individual records.  There will also be a filter applied which
		/// will only return a subset of data.  The edit view allows the user to edit/delete
		/// individual records.
		/// <param name="filter">The VoteType filter (LINQ expression format).</param>
		/// </remarks>
		/// <returns>
		///  The response is the edit view.
		/// </returns>
		public ActionResult EditFilteredView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "VoteTypes");
			ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			return View("EditView");
		}

		/// <summary>
		/// This method returns the entity view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the entity view for 'VoteType'.  It returns an individual record with
		/// links to delete the record.
		/// </remarks>
		/// <returns>
		/// The response is the entity view.
		/// </returns>
		public ActionResult EntityView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "VoteType");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}

		/// <summary>
		/// This method returns the new entity view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the new entity view for 'VoteType'.  It returns a view which allows the
		/// user to create a new record.
		/// </remarks>
		/// <returns>
		/// The response is the new entity view.
		/// </returns>
		public ActionResult NewEntity()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "VoteType");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}

		/// <summary>
		///  This method returns the edit entity view for 'VoteType'.
		/// </summary>
		/// <remarks>
		/// This loads the edit view for a specific 'VoteType'.  It allows the user to edit the record.
		/// </remarks>
		/// <param name="Id">The Id of the VoteType.</param>
		/// <returns>
		///  The response is the edit entity view.
		/// </returns>
		public ActionResult LoadEntityView(byte Id)
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "VoteType");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Id = Id;
			ViewBag.Context = context.ToJson();
			return View();
		}

		#endregion
	}
}
