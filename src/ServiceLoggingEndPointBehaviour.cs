/*
 * Serves both as the configuration element and as the endpoint behaviour it creates, adding a
 * ServiceMessageInspector to the dispatch runtime of each service endpoint it is applied to;
 * client runtime, bindings and validation are left unchanged.
 */
namespace PELTANIX.Service.Extensions
{
    using System;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Channels;

    public class ServiceLoggingEndPointBehaviour : BehaviorExtensionElement, IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {

        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new ServiceMessageInspector());
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public override Type BehaviorType
        {
            get { return typeof(ServiceLoggingEndPointBehaviour); }
        }

        /// <summary>
        /// Configuration builds a fresh instance of this same class, which then acts as the
        /// endpoint behaviour.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new ServiceLoggingEndPointBehaviour();
        }
    }
}
