/*
 * Tests DynamicProxy against Probe, a service that answers with the called path and the value of
 * one header. ProbeHost is shared as an xUnit class fixture. It hosts Probe once, on the host and
 * port of the config endpoint IProbe, with two endpoints at /a and /b. Each test checks which
 * endpoint was reached, which headers arrived and how the channel is closed, using Echo's "path
 * header" reply. The tests expect the config endpoint IProbe to reach /a.
 */
namespace PELTANIX.Service.Extensions.Tests
{
    using System;
    using System.ServiceModel;
    using Xunit;

    [ServiceContract]
    public interface IProbe
    {
        // Answers with the path that was called and the value of the named header.
        [OperationContract]
        string Echo(string headerName);
    }

    public class Probe : IProbe
    {
        public string Echo(string headerName)
        {
            var headers = OperationContext.Current.IncomingMessageHeaders;
            // FindHeader looks only in the empty namespace and returns a negative index when the
            // header is absent, and then the reply shows "-".
            int index = headers.FindHeader(headerName, string.Empty);
            // For example, a call to /a with TENANTCODE set to T1 answers "/a T1".
            return headers.To.AbsolutePath + " " + (index >= 0 ? headers.GetHeader<string>(index) : "-");
        }
    }

    /// <summary>
    /// Hosts Probe at /a and /b of the config endpoint IProbe's address.
    /// </summary>
    public sealed class ProbeHost : IDisposable
    {
        private readonly ServiceHost _host;

        public ProbeHost()
        {
            BaseAddress = new Uri(new ChannelFactory<IProbe>("IProbe").Endpoint.Address.Uri, "/");
            _host = new ServiceHost(typeof(Probe), BaseAddress);
            _host.AddServiceEndpoint(typeof(IProbe), new BasicHttpBinding(), "a");
            _host.AddServiceEndpoint(typeof(IProbe), new BasicHttpBinding(), "b");
            _host.Open();
        }

        public Uri BaseAddress { get; private set; }

        public void Dispose()
        {
            _host.Close();
        }
    }

    /// <summary>
    /// xUnit creates one ProbeHost for all tests in this class and disposes it after the last one
    /// runs.
    /// </summary>
    public class DynamicProxyTests : IClassFixture<ProbeHost>
    {
        private readonly ProbeHost _host;

        public DynamicProxyTests(ProbeHost host)
        {
            _host = host;
        }

        [Fact]
        public void CallsTheConfigEndpointNamedAfterTheContractOrTheGivenUrl()
        {
            // With no arguments, the proxy uses the config endpoint named after the contract,
            // IProbe.
            using (var proxy = new DynamicProxy<IProbe>())
            {
                Assert.Equal("/a -", proxy.Client.Echo("none"));
            }
            using (var proxy = new DynamicProxy<IProbe>("IProbe", new Uri(_host.BaseAddress, "b").ToString()))
            {
                Assert.Equal("/b -", proxy.Client.Echo("none"));
            }
            // A null URL leaves the config address in use, so the call still reaches /a.
            using (var proxy = new DynamicProxy<IProbe>("IProbe", null))
            {
                Assert.Equal("/a -", proxy.Client.Echo("none"));
            }
        }

        [Fact]
        public void MessageHeaderValuesReachTheServiceAsHeaders()
        {
            using (var proxy = new DynamicProxy<IProbe>())
            {
                proxy.MessageHeaderValues["TENANTCODE"] = "T1";
                Assert.Equal("/a T1", proxy.Client.Echo("TENANTCODE"));
            }
            // The header behaviour attached through its config element.
            using (var proxy = new DynamicProxy<IProbe>("IProbeWithHeaderBehavior", string.Empty))
            {
                // No header value is set, so only the endpoint and path are checked here.
                Assert.Equal("/a -", proxy.Client.Echo("none"));
            }
        }

        [Fact]
        public void DisposeAndCloseAndDisposeClientProxyCloseTheChannel()
        {
            var proxy = new DynamicProxy<IProbe>();
            // The channel is kept before Dispose so that its state can still be read afterwards.
            var channel = (ICommunicationObject)proxy.Client;
            proxy.Client.Echo("none");
            proxy.Dispose();
            Assert.Equal(CommunicationState.Closed, channel.State);

            IProbe client = new ChannelFactory<IProbe>("IProbe").CreateChannel();
            client.Echo("none");
            var opened = (ICommunicationObject)client;
            // The parameter is passed by ref so that the helper can set the caller's variable to
            // null after closing the channel.
            ServiceProxyHelper.CloseAndDisposeClientProxy(ref client);
            Assert.Null(client);
            Assert.Equal(CommunicationState.Closed, opened.State);

            // An object that is not a channel is also accepted, and it is still set to null.
            object plain = new object();
            ServiceProxyHelper.CloseAndDisposeClientProxy(ref plain);
            Assert.Null(plain);
        }

        [Fact]
        public void ClientWithoutEndpointNameThrows()
        {
            var proxy = new DynamicProxy<IProbe> { EndpointName = null };
            // The exception comes from reading Client, not from constructing the proxy.
            Assert.Throws<NotSupportedException>(() => proxy.Client);
        }
    }
}
