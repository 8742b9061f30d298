namespace PELTANIX.Service.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Channels;
    using System.ServiceModel;

    #region Message Inspector Behavior

    /// <summary>
    /// Config element that lets the header endpoint behaviour be attached from configuration; the
    /// behaviour it creates starts with an empty header dictionary.
    /// </summary>
    public class AddHeaderBehaviorExtensionElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(AddHeaderEndpointBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new AddHeaderEndpointBehavior();
        }
    }

    /// <summary>
    /// Implements IEndpointBehavior for the client proxy for DynamicProxy class
    /// Purpose:Adding message headers as small strings
    /// </summary>
    public class AddHeaderEndpointBehavior : IEndpointBehavior
    {
        public AddHeaderEndpointBehavior() { MessageHeaderValues = new Dictionary<string, string>(); }

        /// <summary>
        /// The dictionary is held by reference, so entries added to it later still reach the
        /// inspector created in ApplyClientBehavior.
        /// </summary>
        public AddHeaderEndpointBehavior(Dictionary<string, string> messageHeaderValues)
        {
            MessageHeaderValues = messageHeaderValues;
        }

        public Dictionary<string, string> MessageHeaderValues { get; set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // One inspector per client runtime, sharing the same dictionary instance passed to
            // this behaviour.
            clientRuntime.MessageInspectors.Add(new ClientMessageInspector(MessageHeaderValues));
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// Implements IClientMessageInspector for the client proxy for DynamicProxy class
    /// Purpose:Adding message headers as small strings
    /// </summary>
    public class ClientMessageInspector : IClientMessageInspector
    {
        public ClientMessageInspector() { }

        public ClientMessageInspector(Dictionary<string, string> messageHeaderValues)
        {
            MessageHeaderValues = messageHeaderValues;
        }

        public Dictionary<string, string> MessageHeaderValues { get; set; }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // Throws if MessageHeaderValues is null, for example when the parameterless
            // constructor was used and nothing was assigned.
            foreach (KeyValuePair<string, string> messageHeaderPair in MessageHeaderValues)
            {
                // Each pair becomes a header with an empty namespace and the pair's string value,
                // added again on every outgoing request.
                request.Headers.Add(MessageHeader.CreateHeader(messageHeaderPair.Key, string.Empty, messageHeaderPair.Value));
            }
            // No correlation state is needed because AfterReceiveReply does nothing.
            return null;
        }
    }
    #endregion
}
