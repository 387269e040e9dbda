using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Collections.ObjectModel;

namespace GarreLix.RDB.View.App_Start
{
  // Factory of the REST .svc endpoints (Services/{X}Service.svc). Mono's WebServiceHostFactory throws NotImplementedException
  // from CreateServiceHost(string, Uri[]); this one resolves the service type itself and opens a WebServiceHost (webHttpBinding,
  // webHttp behavior) that answers a WebFaultException<string> with its status code and its message as JSON.
  public class RestServiceHostFactory : ServiceHostFactory
  {
    public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
    {
      var host = new WebServiceHost(GetType().Assembly.GetType(constructorString, true), baseAddresses);
      host.Description.Behaviors.Add(new WebFaultErrorHandler());
      return host;
    }
  }

  class WebFaultErrorHandler : IServiceBehavior, IErrorHandler
  {
    public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

    public void Validate(ServiceDescription description, ServiceHostBase host) { }

    public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
    {
      foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
        dispatcher.ErrorHandlers.Insert(0, this);
    }

    public bool HandleError(Exception error)
    {
      return error is WebFaultException<string>;
    }

    public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
    {
      var webFault = error as WebFaultException<string>;
      if (webFault == null) return;
      fault = Message.CreateMessage(version, null, webFault.Detail, new DataContractJsonSerializer(typeof(string)));
      fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
      fault.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = webFault.StatusCode });
    }
  }
}
