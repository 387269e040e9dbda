/*
 * Serves the Vote pages of a web UI, with one action per page and no state kept between actions.
 * Each action builds a call context with the base controller's InitCallContext, sets the title and
 * header from a resource template filled with the entity name, puts the context as JSON in
 * ViewBag.Context and returns a view. Filtered actions also pass the filter to the view and add it
 * to the title.
 */
using System;
using System.Web;
using System.Web.Mvc;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.View.Controllers
{
	public class VoteController : StackExchangeBaseController {
		public ActionResult MainView() {
			// The context is made first so that its JSON form can reach the view's client code.
			var context = InitCallContext();
			ViewBag.Title = String.Format(RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb","{0} View"), "Votes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		public ActionResult QueryComposer() {
			var context = InitCallContext();
			ViewBag.Title = String.Format(RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb","{0} View"), "Votes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		public ActionResult MainFilteredView(string filter) {
			var context = InitCallContext();
			ViewBag.Header = String.Format(RDB.View.Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5","{0} Subset View"), "Votes");
			// With filter "x" the title becomes the header plus "(x)". A null or empty filter
			// leaves the title the same as the header.
			ViewBag.Title = ViewBag.Header+(!String.IsNullOrEmpty(filter) ? "("+filter+")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			// Renders the MainView view rather than one named after this action, so one page
			// serves both the filtered and the unfiltered list.
			return View("MainView");
		}

		public ActionResult SelectView(string filter) {
			var context = InitCallContext();
			ViewBag.Header = String.Format(RDB.View.Resources.ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5","{0} Subset View"), "Votes");
			ViewBag.Title = ViewBag.Header+(!String.IsNullOrEmpty(filter) ? "("+filter+")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		public ActionResult EditView() {
			var context = InitCallContext();
			ViewBag.Title = String.Format(RDB.View.Resources.ResourceUtils.GetString("230012f183519a67ed62113edf8ed483","{0} Operations"), "Votes");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		public ActionResult EditFilteredView(string filter) {
			var context = InitCallContext();
			ViewBag.Header = String.Format(RDB.View.Resources.ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8","{0} Subset Operations"), "Votes");
			ViewBag.Title = ViewBag.Header+(!String.IsNullOrEmpty(filter) ? "("+filter+")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			// Uses the EditView page in the same way that MainFilteredView uses MainView.
			return View("EditView");
		}
		
		public ActionResult EntityView() {
			var context = InitCallContext();
			// Uses the singular "Vote" because this page shows one entity.
			ViewBag.Title = String.Format(RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb","{0} View"), "Vote");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}

		public ActionResult NewEntity() {
			var context = InitCallContext();
			ViewBag.Title = String.Format(RDB.View.Resources.ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27","Create a new {0}"), "Vote");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		public ActionResult LoadEntityView(int Id) {
			var context = InitCallContext();
			ViewBag.Title = String.Format(RDB.View.Resources.ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb","{0} View"), "Vote");
			ViewBag.Header = ViewBag.Title;
			// The Id is only handed to the view; no vote is loaded here.
			ViewBag.Id = Id;
			ViewBag.Context = context.ToJson();
			return View();
		}
	}
}
