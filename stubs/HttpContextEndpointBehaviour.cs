// Stand-in for IIS's ASP.NET compatibility mode, which runs each operation with
// HttpContext.Current set. Mono's WCF does not carry the context into the dispatch thread, so
// this behaviour's inspector, placed first, gives the call a context of its own: then
// Server.MapPath and the Cache work for the inspectors after it.
namespace Stubs
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.Web;
    using System.Web.Hosting;

    public class HttpContextEndpointBehaviour : BehaviorExtensionElement, IEndpointBehavior, IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest(request.Headers.To.AbsolutePath.TrimStart('/'), string.Empty, TextWriter.Null));
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Insert(0, this);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public override Type BehaviorType
        {
            get { return typeof(HttpContextEndpointBehaviour); }
        }

        protected override object CreateBehavior()
        {
            return new HttpContextEndpointBehaviour();
        }
    }
}
