using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View;
using GarreLix.RDB.View.Resources;

namespace GarreLix.RDB.View.Controllers {
	/// <summary>
	/// This class serves as the controller for Users MVC pages.
	/// </summary>
	public class UserController : StackExchangeBaseController {
		
		
		///<summary>The user controller action to view a list of Users.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult MainView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Users");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		///<summary>The user controller action to view an interactive query result interface.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult QueryComposer()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "Users");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		///<summary>The user controller action to view a filtered list of Users.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult MainFilteredView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Users");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			return View("MainView");
		}
		
		///<summary>The user controller action to list User entities as selectable items.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult SelectView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("7cc942d181a2c91d5a48aef677dd2db5", "{0} Subset View"), "Users");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		///<summary>The user controller action to perform batch edit operations on multiple Users.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult EditView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("230012f183519a67ed62113edf8ed483", "{0} Operations"), "Users");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		///<summary>The user controller action to perform batch edit operations on multiple Users.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult EditFilteredView(string filter)
		{
			var context = InitCallContext();
			ViewBag.Header = string.Format(ResourceUtils.GetString("5119b72a08a9840ce3e3317b766b42b8", "{0} Subset Operations"), "Users");
			ViewBag.Title = ViewBag.Header + (!string.IsNullOrEmpty(filter) ? "(" + filter + ")" : "");
			ViewBag.Filter = filter;
			ViewBag.Context = context.ToJson();
			return View("EditView");
		}
		
		///<summary>The user controller action to view an instance of User.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult EntityView()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "User");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}

		///<summary>The user controller action to create a new instance of User.</summary>
		///<remarks>Generated Code</remarks>
		public ActionResult NewEntity()
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("236a7e2c92868bec08810cae1691bf27", "Create a new {0}"), "User");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Context = context.ToJson();
			return View();
		}
		
		///<summary>The user controller action to view an instance of User.</summary>
		///<param name="Id">Primary Key of the User instance.</param>
		///<remarks>Generated Code</remarks>
		public ActionResult LoadEntityView(int Id)
		{
			var context = InitCallContext();
			ViewBag.Title = string.Format(ResourceUtils.GetString("f470828e266bacf26084ff753926b0bb", "{0} View"), "User");
			ViewBag.Header = ViewBag.Title;
			ViewBag.Id = Id;
			ViewBag.Context = context.ToJson();
			return View();
		}
	}
}
