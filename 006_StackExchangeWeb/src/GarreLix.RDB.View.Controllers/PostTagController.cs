/*
 * Serves the PostTags pages as MVC actions; none of them load or change data. Each action builds a
 * call context through the base controller, sets a localized title and header, stores the context
 * as JSON in ViewBag, and returns a view. The filtered actions render the template of their
 * unfiltered counterpart and add the filter text to ViewBag and the title. LoadEntityView passes
 * its post and tag ids on to the view.
 */
using System;
using System.Linq.Expressions;
using System.Web.Mvc;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View.Resources;

namespace GarreLix.RDB.View.Controllers
{
   /// <summary>
   /// Every action here calls InitCallContext, inherited from StackExchangeBaseController, before
   /// filling ViewBag.
   /// </summary>
   public class PostTagController: StackExchangeBaseController
   {
      public ActionResult MainView()
      {
         CallContext callContext = this.InitCallContext();
         // GetString is given a resource key and a format text; with that text the title becomes
         // "PostTags View".
         ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostTags");
         ViewBag.Header = ViewBag.Title;
         // The context reaches the view only as JSON text, so the view never receives the
         // CallContext object itself.
         ViewBag.Context = callContext.ToJson();
         return View();
      }

      public ActionResult QueryComposer()
      {
         CallContext callContext = this.InitCallContext();
         ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostTags");
         ViewBag.Header = ViewBag.Title;
         ViewBag.Context = callContext.ToJson();
         return View();
      }

      public ActionResult MainFilteredView(String filter)
      {
         CallContext callContext = this.InitCallContext();
         ViewBag.Header = String.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "PostTags");
         // The filter is appended in parentheses only when it is non-empty, with no space before
         // it. With the format text above, filter "abc" gives "PostTags Subset View(abc)", and a
         // null filter gives just the header.
         ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? ("(" + filter + ")") : "");
         ViewBag.Filter = filter;
         ViewBag.Context = callContext.ToJson();
         // MainView is named explicitly, so a filtered request renders the same template as
         // MainView, told apart only by ViewBag.Filter.
         return View("MainView");
      }

      public ActionResult SelectView(String filter)
      {
         CallContext callContext = this.InitCallContext();
         ViewBag.Header = String.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "PostTags");
         ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? ("(" + filter + ")") : "");
         ViewBag.Filter = filter;
         ViewBag.Context = callContext.ToJson();
         // No view name is given here, so this action renders a view of its own, not MainView.
         return View();
      }

      public ActionResult EditView()
      {
         CallContext callContext = this.InitCallContext();
         ViewBag.Title = String.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "PostTags");
         ViewBag.Header = ViewBag.Title;
         ViewBag.Context = callContext.ToJson();
         return View();
      }

      public ActionResult EditFilteredView(String filter)
      {
         CallContext callContext = this.InitCallContext();
         ViewBag.Header = String.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "PostTags");
         ViewBag.Title = ViewBag.Header + (!String.IsNullOrEmpty(filter) ? ("(" + filter + ")") : "");
         ViewBag.Filter = filter;
         ViewBag.Context = callContext.ToJson();
         // This renders the EditView template, the same way MainFilteredView reuses MainView.
         return View("EditView");
      }

      public ActionResult EntityView()
      {
         CallContext callContext = this.InitCallContext();
         // Single-entity pages pass the singular "PostTag" where list pages pass "PostTags".
         ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostTag");
         ViewBag.Header = ViewBag.Title;
         ViewBag.Context = callContext.ToJson();
         return View();
      }

      public ActionResult NewEntity()
      {
         CallContext callContext = this.InitCallContext();
         ViewBag.Title = String.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "PostTag");
         ViewBag.Header = ViewBag.Title;
         ViewBag.Context = callContext.ToJson();
         return View();
      }

      /// <summary>
      /// PostId and TagId are given to the view through ViewBag unchanged and are not checked here.
      /// </summary>
      public ActionResult LoadEntityView(int PostId, int TagId)
      {
         CallContext callContext = this.InitCallContext();
         ViewBag.Title = String.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "PostTag");
         ViewBag.Header = ViewBag.Title;
         ViewBag.PostId = PostId;
         ViewBag.TagId = TagId;
         ViewBag.Context = callContext.ToJson();
         return View();
      }
   }
}
