/*
 * Starts the web application. It registers the dependency-injection services and keeps .svc and
 * .ashx paths out of MVC routing. It then maps the controller/action/id route and opens the
 * net.tcp host for StackExchangeService2 on the port named in app settings. That host is kept in a
 * static field.
 */
using System.Configuration;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View.App_Start;

namespace GarreLix.RDB.View
{
  // the application class of Global.asax
  public class MvcApplication : HttpApplication
  {
    // StackExchangeService2 has a callback contract (update notices): Mono serves duplex over net.tcp only, not over HTTP
    private static ServiceHost _duplexHost;

    protected void Application_Start()
    {
      DepInjectBootstrap.RegisterServices();

      RouteTable.Routes.IgnoreRoute("{resource}.svc/{*pathInfo}");
      RouteTable.Routes.IgnoreRoute("{resource}.ashx/{*pathInfo}");
      RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { id = UrlParameter.Optional });

      _duplexHost = OpenDuplexHost(ConfigurationManager.AppSettings["StackExchangeService2TcpPort"]);
    }

    public static ServiceHost OpenDuplexHost(string port)
    {
      var host = new ServiceHost(typeof(StackExchangeService2));
      host.AddServiceEndpoint(typeof(IStackExchangeService2), new NetTcpBinding(SecurityMode.None),
        "net.tcp://127.0.0.1:" + port + "/StackExchangeService2");
      host.Open();
      return host;
    }
  }
}
