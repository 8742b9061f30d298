namespace PELTANIX.Service.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Tokens;
    using System.ServiceModel;
    using System.ServiceModel.Description;


    /// <summary>
    /// Dynamic proxy class for client service calls to WCF to allow support for various 
    ///     Client services and various connection bindings.  Class adds support to use
    ///     U/P as connection to service, SAML Token auth, and Headers.
    /// </summary>
    /// <typeparam name="TServiceContract">The type of the T service contract.</typeparam>
    public class DynamicProxy<TServiceContract> : IDisposable
    {

        #region Class Variable Declarations

        //Client channel contract
        private ChannelFactory<TServiceContract> _channel;

        //Client proxy
        private TServiceContract _client;

        //Used when overriding endpoint web address default to config setting
        private string _endpointURL = string.Empty;

        #endregion


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicProxy{TServiceContract}" /> class.
        /// </summary>
        public DynamicProxy()
        {
            // Defaults to the contract type name, so a config endpoint named after the interface
            // is expected.
            EndpointName = typeof(TServiceContract).Name;
            SAMLToken = null;
            MessageHeaderValues = new Dictionary<string, string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicProxy{TServiceContract}" /> class.
        /// </summary>
        /// <param name="endpointConfigurationName">Name of the endpoint configuration.</param>
        /// <param name="endpointURL">The endpoint URL.</param>
        public DynamicProxy(string endpointConfigurationName, string endpointURL)
        {
            // A null or empty endpointURL selects the config address.
            EndpointName = endpointConfigurationName;
            _endpointURL = endpointURL;
            SAMLToken = null;
            MessageHeaderValues = new Dictionary<string, string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicProxy{TClient}" /> class.
        /// </summary>
        /// <param name="endpointConfigurationName">Name of the endpoint configuration.</param>
        /// <param name="endpointURL">The endpoint URL.</param>
        /// <param name="samlToken">The SAML token.</param>
        public DynamicProxy(string endpointConfigurationName, string endpointURL, SecurityToken samlToken)
        {
            EndpointName = endpointConfigurationName;
            _endpointURL = endpointURL;
            SAMLToken = samlToken;
            MessageHeaderValues = new Dictionary<string, string>();
        }

        #endregion


        #region Properties

        /// <summary>
        /// Use this property to override values when using HTTPHeader behavior - set values to add custom headers to all calls as string only
        /// </summary>
        public Dictionary<string, string> MessageHeaderValues { get; private set; }

        /// <summary>
        /// Sets the name of the endpoint.
        /// </summary>
        /// <value>
        /// The name of the endpoint.
        /// </value>
        public string EndpointName { get; set; }

        /// <summary>
        /// Sets the SAML token.
        /// </summary>
        /// <value>
        /// The SAML token.
        /// </value>
        public SecurityToken SAMLToken { get; set; }

        /// <summary>
        /// Sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        public string UserName { get; set; }

        /// <summary>
        /// Sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password { get; set; }

        /// <summary>
        /// Gets the client service/proxy.
        /// </summary>
        /// <value>
        /// The Client service/proxy
        /// </value>
        /// <remarks>
        /// Will setup channel factory and create client service/proxy using using values given
        /// from constructor or above properties that were set.
        /// </remarks>
        /// <exception cref="NotSupportedException">Endpoint name must be set prior to use!</exception>
        public TServiceContract Client
        {
            get
            {

                // The channel is built once on first access; setting headers, credentials or the
                // token after that has no effect on this proxy.
                if (_client == null)
                {
                    // The check covers null only; an empty name is passed on to ChannelFactory.
                    if (EndpointName == null) throw new NotSupportedException("Endpoint name must be set prior to use!");

                    //Create channel
                    if (string.IsNullOrEmpty(_endpointURL))
                        _channel = new ChannelFactory<TServiceContract>(EndpointName);
                    else
                        _channel = new ChannelFactory<TServiceContract>(EndpointName, new EndpointAddress(_endpointURL));

                    //Setup Headers
                    if (MessageHeaderValues.Count > 0)
                    {
                        // Headers go in only when there is at least one entry; entries added after
                        // the first Client access are still sent, since the behaviour keeps the
                        // same dictionary.
                        _channel.Endpoint.Behaviors.Add(new AddHeaderEndpointBehavior(MessageHeaderValues));
                    }

                    //Setup Auth
                    if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password) && UserName.Length > 0 && Password.Length > 0)
                    {
                        //If U/P passed in then use that
                        ClientCredentials proxyClientCredentials = new ClientCredentials();
                        // Credentials are applied only when both user name and password are
                        // non-empty.
                        proxyClientCredentials.UserName.UserName = UserName;
                        proxyClientCredentials.UserName.Password = Password;
                        // Any ClientCredentials behaviour from config is removed first, because an
                        // endpoint can hold only one behaviour of a given type.
                        _channel.Endpoint.Behaviors.RemoveAll<ClientCredentials>();
                        _channel.Endpoint.Behaviors.Add(proxyClientCredentials);

                    }
                    // A token, when set, is used together with any user name credentials set
                    // above.
                    if (SAMLToken == null)
                    {
                        //No SAML so create client service

                        _client = _channel.CreateChannel();

                    }
                    else
                    {
                        //If SAML then create client service with token

                        _client = CreateChannelWithIssuedToken();

                    }
                }
                return _client;
            }
        }

        #endregion


        // Kept apart from Client so that a runtime without CreateChannelWithIssuedToken (Mono)
        // can still compile Client and fails only on the SAML path.
        private TServiceContract CreateChannelWithIssuedToken()
        {
            return _channel.CreateChannelWithIssuedToken(SAMLToken);
        }


        #region Dispose Implementation

        /// <summary>
        /// Closes client service channel.
        /// </summary>
        public void Dispose()
        {
            // Only the factory is closed; channels created from it close along with it.
            if (_channel != null)
            {
                _channel.CloseConnection();
            }
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
