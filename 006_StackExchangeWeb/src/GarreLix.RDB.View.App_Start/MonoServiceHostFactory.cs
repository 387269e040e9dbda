using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace GarreLix.RDB.View.App_Start
{
  // Factory of the .svc endpoints: Services/{X}Service.svc (REST contract: webHttpBinding, JSON) and Services/{X}Service2.svc
  // (SOAP, basicHttpBinding). Mono's ServiceHostFactory and WebServiceHostFactory throw NotImplementedException from
  // CreateServiceHost(string, Uri[]); this one resolves the service type itself. (Every .svc names it: once a .svc with a factory
  // has been served, Mono uses that factory for the later .svc files that name none.)
  public class MonoServiceHostFactory : ServiceHostFactory
  {
    public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
    {
      var serviceType = GetType().Assembly.GetType(constructorString, true);
      var contract = serviceType.GetInterfaces().First(i => i.IsDefined(typeof(ServiceContractAttribute), false));
      var rest = contract.GetMethods().Any(m => m.IsDefined(typeof(WebInvokeAttribute), false));
      var host = new ServiceHost(serviceType, baseAddresses);
      var endpoint = host.AddServiceEndpoint(contract, rest ? (Binding)new WebHttpBinding() : new BasicHttpBinding(), "");
      if (rest) endpoint.Behaviors.Add(new MonoWebHttpBehavior());
      return host;
    }
  }

  // Mono's webHttp behavior reads only the first parameter of a wrapped JSON request, and writing its own fault message for an
  // exception kills the server process: this one reads every parameter and answers an exception with its status code (400 for
  // the services' WebFaultException<string>, else 500) and its message as JSON.
  class MonoWebHttpBehavior : WebHttpBehavior, IErrorHandler
  {
    protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
    {
      return new WrappedJsonRequestFormatter(operation, base.GetRequestDispatchFormatter(operation, endpoint));
    }

    protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
      endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
    }

    // Mono passes no error of reading the request to the error handlers: the invoker raises it as the operation's 400.
    public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
      base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
      foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
        operation.Invoker = new ReadErrorInvoker(operation.Invoker);
    }

    public bool HandleError(Exception error)
    {
      return true;
    }

    public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
    {
      var webFault = error as WebFaultException<string>;
      fault = Message.CreateMessage(version, null, webFault != null ? webFault.Detail : error.Message, new DataContractJsonSerializer(typeof(string)));
      fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
      var response = new HttpResponseMessageProperty { StatusCode = webFault != null ? webFault.StatusCode : HttpStatusCode.InternalServerError };
      response.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
      fault.Properties.Add(HttpResponseMessageProperty.Name, response);
    }
  }

  class WrappedJsonRequestFormatter : IDispatchMessageFormatter
  {
    private readonly OperationDescription operation;
    private readonly IDispatchMessageFormatter monoFormatter;

    public WrappedJsonRequestFormatter(OperationDescription operation, IDispatchMessageFormatter monoFormatter)
    {
      this.operation = operation;
      this.monoFormatter = monoFormatter;
    }

    public void DeserializeRequest(Message message, object[] parameters)
    {
      object format;
      if (message.IsEmpty || !message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out format) || ((WebBodyFormatMessageProperty)format).Format != WebContentFormat.Json)
      {
        monoFormatter.DeserializeRequest(message, parameters);
        return;
      }
      var parts = operation.Messages.First(m => m.Direction == MessageDirection.Input).Body.Parts;
      try
      {
        var reader = message.GetReaderAtBodyContents();
        reader.ReadStartElement("root");
        while (reader.IsStartElement())
        {
          int i = parts.TakeWhile(p => p.Name != reader.LocalName).Count();
          if (i < parts.Count) parameters[i] = new DataContractJsonSerializer(parts[i].Type, parts[i].Name).ReadObject(reader);
          else reader.Skip();
        }
      }
      catch (Exception e)
      {
        ReadErrorInvoker.ReadError = e;
      }
    }

    public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
    {
      return monoFormatter.SerializeReply(messageVersion, parameters, result);
    }
  }

  class ReadErrorInvoker : IOperationInvoker
  {
    [ThreadStatic] internal static Exception ReadError;
    private readonly IOperationInvoker invoker;

    public ReadErrorInvoker(IOperationInvoker invoker)
    {
      this.invoker = invoker;
    }

    public object Invoke(object instance, object[] inputs, out object[] outputs)
    {
      var error = ReadError;
      ReadError = null;
      if (error != null) throw new System.Reflection.TargetInvocationException(new WebFaultException<string>(error.Message, HttpStatusCode.BadRequest));
      return invoker.Invoke(instance, inputs, out outputs);
    }

    public object[] AllocateInputs() { return invoker.AllocateInputs(); }
    public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { return invoker.InvokeBegin(instance, inputs, callback, state); }
    public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { return invoker.InvokeEnd(instance, out outputs, result); }
    public bool IsSynchronous { get { return invoker.IsSynchronous; } }
  }
}
