/*
 * Starts a central server and a local server chained to it on free loopback ports, then checks the
 * addresses that proxies are built with and that calls relay through the local server. xUnit
 * builds a fresh instance for each test, so every test gets its own pair of servers. Dispose shuts
 * the local server before the central one it points at. The last test shows client calls failing
 * when no local server is configured.
 */
using System;
using System.ServiceModel;
using CommandServiceClient;
using CommandServiceClient.Exceptions;
using DataStorage.Data.ServiceContracts;
using DataStorage.Local.ServiceContracts;
using DataStorageServer;
using Xunit;

namespace DataStorage.Tests
{
    // Central server names, proxies, and calls through the configured local server.
    public class ProxyAndLocalClientTests : IDisposable
    {
        private readonly FramingServer mCentral = StandIn.Start();
        private readonly FramingServer mLocal;

        public ProxyAndLocalClientTests()
        {
            // The local server is given the central server's name, which is why it must start
            // after mCentral.
            mLocal = StandIn.Start(StandIn.Name(mCentral));
        }

        public void Dispose()
        {
            mLocal.Dispose();
            mCentral.Dispose();
        }

        [Fact]
        public void ALocalServerNamesItsCentralServer()
        {
            string central;
            // The local server reports its central server's name through the out parameter even
            // though the call returns false.
            Assert.False(DataStorageLocalClient.GetCentralServerName(StandIn.Name(mLocal), true, out central));
            Assert.Equal(StandIn.Name(mCentral), central);

            // Asked directly, the central server names itself and returns true.
            Assert.True(ProxyGenerator<ILocalService>.GetCentralServerName(StandIn.Name(mCentral), out central));
            Assert.Equal(StandIn.Name(mCentral), central);
        }

        [Fact]
        public void ProxiesAddressTheServiceAndRelayThroughTheLocalServer()
        {
            string local = StandIn.Name(mLocal), central = StandIn.Name(mCentral);

            IDataService relayed = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataViaLocal, local);
            IClientChannel channel = (IClientChannel)relayed;
            // The relayed channel addresses the central data service, but its Via routes the
            // traffic through the local server's streaming endpoint.
            Assert.Equal(new Uri("net.tcp://" + central + "/DataService/DataService.svc/netTcp"), channel.RemoteAddress.Uri);
            Assert.Equal(new Uri("net.tcp://" + local + "/LocalService/LocalService.svc/LocalStreaming"), channel.Via);
            Assert.True(relayed.IsServiceAlive(StandIn.Token("alice")));
            channel.Close();

            IClientChannel direct = (IClientChannel)ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral, local, central);
            // A direct central proxy has no separate route, so its Via equals its address.
            Assert.Equal(direct.RemoteAddress.Uri, direct.Via);
            direct.Close();

            IClientChannel localService = (IClientChannel)ProxyGenerator<ILocalService>.Proxy(ProxyEndpoint.Local, local);
            Assert.Equal(new Uri("net.tcp://" + local + "/LocalService/LocalService.svc/LocalStreaming"), localService.RemoteAddress.Uri);
            localService.Close();
        }

        [Fact]
        public void ProxiesNeedAKnownEndpointAndALocalServer()
        {
            Assert.Throws<CommunicationException>(() => ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.Unknown, StandIn.Name(mLocal)));
            // An empty local server name is rejected with this message.
            CommunicationException e = Assert.Throws<CommunicationException>(() => ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.Local, ""));
            Assert.Contains("missing local server name", e.Message);
        }

        [Fact]
        public void CallsThroughTheConfiguredLocalServerEndInTheMissingServerPath()
        {
            // No local server is configured in this environment, so the client calls below reach
            // the missing-name path.
            Assert.Equal(string.Empty, ServerInfo.currentLocalServer());

            // The client wraps the proxy's CommunicationException in a
            // ServerCommunicationException and keeps it as the inner exception.
            ServerCommunicationException e = Assert.Throws<ServerCommunicationException>(() => DataStorageDataClient.ModelExists(StandIn.Token("alice")));
            Assert.Contains("missing local server name", e.InnerException.Message);
            e = Assert.Throws<ServerCommunicationException>(() => DataStorageLocalClient.GetCentralServerName());
            Assert.Contains("missing local server name", e.InnerException.Message);
        }
    }
}
