using System;
using System.ServiceModel;
using DataStorageDataContract;
using DataStorage.Local.ServiceContracts;
using DataStorageUtility;

namespace CommandServiceClient
{
    /// <summary>
    /// A factory class for generating service proxy objects that talk to services which operate on either the central
    /// server or the local server IIS.
    /// </summary>
    public static class ProxyGenerator<T>
    {
        #region public Members

        /// <summary>
        /// Generates a proxy for interacting with services that operate on the data storage central server.
        /// </summary>
        /// <param name="endpoint">The endpoint you want to target when you generate the proxy.</param>
        /// <returns>The proxy object representing a connection to a service running on the data storage central server.</returns>
        public static T Proxy(ProxyEndpoint endpoint)
        {
            // Generate the session token for this operation
            string userName = "Unknown";
            // Every call builds a fresh token, so each proxy request gets its own operation GUID
            // for matching log entries.
            string clientMachineName = System.Environment.MachineName;
            string operationGUID = System.Guid.NewGuid().ToString();
            ServiceSessionToken sessionToken = new ServiceSessionToken(userName, clientMachineName, operationGUID);

            string logMessage = string.Format("Operation - ProxyGenerator.Proxy : SessionToken: User's Name {0}, User's Machine Name {1}, Operation GUID {2}",
                                               sessionToken.UserName,
                                               sessionToken.ClientMachineName,
                                               sessionToken.OperationGUID);
            DataStorageClientUtils.LogMessage(logMessage);
            
            // Left null so the three-argument overload asks the local server which central server
            // it uses.
            string centralServername = null;

            // The local server is taken from the current machine's configuration; an empty result
            // makes the overload throw.
            string localServer = ServerInfo.currentLocalServer();

            return Proxy(endpoint, localServer, centralServername);
        }

        /// <summary>
        /// USE THIS CALL IF YOU WANT TO BUILD A PROXY OBJECT AGAINST A DIFFERNT LOCAL SERVER THAN CURRENTLY RUNNING
        /// Generates a proxy for interacting with services that operate on the data storage local server.
        /// </summary>
        /// <param name="endpoint">The endpoint you want to target when you generate the proxy.</param>
        /// <param name="localServer">The name of the local server to which to connect. E.g. "myLocalServer.myDomain.example" OR
        /// an IP v6.0 address.</param>
        /// <returns>The proxy object representing a connection to a service running on the data storage local server.</returns>
        public static T Proxy(ProxyEndpoint endpoint, string localServer)
        {
            // A null central server means it is looked up from the local server only when the
            // endpoint needs one.
            return Proxy(endpoint, localServer, null);
        }

        /// <summary>
        /// Generates a proxy for interacting with services that operate on the data storage local server and central server.
        /// </summary>
        /// <param name="endpoint">The endpoint you want to target when you generate the proxy.</param>
        /// <param name="localServer">The name of the local server to which to connect. E.g. "myLocalServer.myDomain.example" OR
        /// an IP v6.0 address.</param>
        /// <param name="centralServer">The name of the central server to which to connect. E.g. "myCentralServer.myDomain.example"
        /// OR an IP v6.0 address.</param>
        /// <returns>The proxy object representing a connection to a service running on the data storage local server.</returns>
        public static T Proxy(ProxyEndpoint endpoint, string localServer, string centralServer)
        {
            // Every path needs the local server, either as the target or to look up the central
            // server, so it is checked before anything else.
            if (string.IsNullOrEmpty(localServer))
                throw new CommunicationException("Failed to generate service proxy due to missing local server name.", null ) ;

            // Get the service URLs we are interested in connecting to.
            string serviceStr = string.Empty;
            string bufferStr = string.Empty;
            // serviceStr is the path of the service that does the work; bufferStr is the path on
            // the local server that relays to it. Endpoints that never pass through the local
            // server get the same path for both.
            switch (endpoint)
            {
                case ProxyEndpoint.StreamingDataViaLocal:
                case ProxyEndpoint.FastResponseData:
                    serviceStr = "/DataService/DataService.svc/netTcp";
                    bufferStr = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                case ProxyEndpoint.StreamingDataCentral:
                    // Chained assignment sets both paths to the same value because this endpoint
                    // goes straight to the central server.
                    serviceStr = bufferStr = "/DataService/DataService.svc/netTcp";
                    break;
                case ProxyEndpoint.FastResponseLocal:
                case ProxyEndpoint.Local:
                    serviceStr = bufferStr = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                case ProxyEndpoint.Download:
                    serviceStr = "/DataService/Files.svc/download";
                    bufferStr = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                case ProxyEndpoint.Files:
                    serviceStr = "/DataService/Files.svc/netTcp";
                    bufferStr = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                case ProxyEndpoint.NonStreamingPermissionsViaLocal:
                    serviceStr = "/PermissionsCentralService/PermissionsCentralService.svc/netTcp";
                    bufferStr = "/LocalService/LocalService.svc/LocalBuffering";
                    break;
                case ProxyEndpoint.StreamingPermissionsViaLocal:
                    serviceStr = "/PermissionsCentralService/PermissionsCentralService.svc/netTcpStreaming";
                    bufferStr = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                case ProxyEndpoint.NonStreamingPermissionsCentral:
                    serviceStr = bufferStr = "/PermissionsCentralService/PermissionsCentralService.svc/netTcp";
                    break;
                case ProxyEndpoint.StreamingPermissionsCentral:
                    serviceStr = bufferStr = "/PermissionsCentralService/PermissionsCentralService.svc/netTcpStreaming";
                    break;
                case ProxyEndpoint.FastResponsePermissions:
                    serviceStr = "/PermissionsCentralService/PermissionsCentralService.svc/netTcpStreaming";
                    bufferStr = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                case ProxyEndpoint.Upload:
                    serviceStr = "/DataService/Files.svc/upload";
                    bufferStr = "/LocalService/LocalService.svc/LocalStreaming";
                    break;
                default:
                    // Unknown (-1) and any value not listed here end up in this branch.
                    throw new CommunicationException("Failed to generate service proxy due to unknown endpoint.", null );
            }

            // With the switch above, both strings are always set, so this check only matters if a
            // new case leaves one of them empty.
            if (string.IsNullOrEmpty(serviceStr) || string.IsNullOrEmpty(bufferStr))
                throw new CommunicationException("Failed to generate service proxy due to missing IP v4.0 address.", null );

            // Generate the EndpointAddress
            EndpointAddress endpointAddress = null;
            T proxy = default(T);

            // Check to see if we are supposed to use the localService piece or not       
            string useLocalService = System.Environment.GetEnvironmentVariable("USELOCALSERVICE", System.EnvironmentVariableTarget.User);

            // Construct the correct proxy
            switch (endpoint)
            {
                case ProxyEndpoint.NonStreamingPermissionsCentral:
                case ProxyEndpoint.StreamingPermissionsCentral:
                case ProxyEndpoint.StreamingDataCentral:
                    // The central name is fetched from the local server only when the caller did
                    // not supply it.
                    if ( string.IsNullOrEmpty( centralServer ) )
                        GetCentralServerName( localServer, out centralServer ) ;
                    if (DataStorageUtils.isPrimaryIPv6Address(centralServer))
                    {
                        endpointAddress = new EndpointAddress("net.tcp://" + "[" + centralServer + "]" + serviceStr);
                    }
                    else
                    {
                        endpointAddress = new EndpointAddress("net.tcp://" + centralServer + serviceStr);
                    }
                    proxy = ClientSideProxyFactory<T>.GetChannel(endpoint, endpointAddress);
                    break;

                case ProxyEndpoint.Local:
                case ProxyEndpoint.FastResponseLocal:
                // Every endpoint not listed in the central case lands here, including ones whose
                // paths point to central services.
                default:
                    // USELOCALSERVICE set to 0 sends every other endpoint straight to the local
                    // server as well. A value that is not a number makes int.Parse throw a
                    // FormatException.
                    if ( endpoint == ProxyEndpoint.Local || endpoint == ProxyEndpoint.FastResponseLocal 
                        || ( ! string.IsNullOrEmpty( useLocalService ) && ( int.Parse(useLocalService) == 0 )))
                    {
                        // special case of going directly to the local server.
                        if (DataStorageUtils.isPrimaryIPv6Address(localServer))
                        {
                            // In this branch serviceStr is combined with the local host, so
                            // endpoints whose service path belongs to a central service are
                            // addressed on the local server.
                            endpointAddress = new EndpointAddress("net.tcp://" + "[" + localServer + "]" + serviceStr);
                        }
                        else
                        {
                            endpointAddress = new EndpointAddress("net.tcp://" + localServer + serviceStr);
                        }
                        proxy = ClientSideProxyFactory<T>.GetChannel(endpoint, endpointAddress);
                    }
                    else
                    {
                        // The relayed path needs both hosts: the local one for the relay and the
                        // central one for the final service.
                        if (string.IsNullOrEmpty(centralServer))
                            GetCentralServerName(localServer, out centralServer);

                        Uri bufferedEndpointAddress = null;
                        if (DataStorageUtils.isPrimaryIPv6Address(localServer))
                        {
                            // Same bracket rule as above, applied to the relay address on the
                            // local server.
                            bufferedEndpointAddress = new Uri("net.tcp://" + "[" + localServer + "]" + bufferStr);
                        }
                        else
                        {
                            bufferedEndpointAddress = new Uri("net.tcp://" + localServer + bufferStr);
                        }

                        if (DataStorageUtils.isPrimaryIPv6Address(centralServer))
                        {
                            endpointAddress = new EndpointAddress("net.tcp://" + "[" + centralServer + "]" + serviceStr);
                        }
                        else
                        {
                            endpointAddress = new EndpointAddress("net.tcp://" + centralServer + serviceStr);
                        }
                        // The address of the service that does the work and the relay URI are
                        // passed together so the factory can route the channel through the local
                        // server.
                        proxy = ClientSideProxyFactory<T>.GetChannel(endpoint, endpointAddress, bufferedEndpointAddress);
                    }
                    break;
            }

            return proxy;
        }

        /// <summary>
        /// Obtains the central server name that corresponds to the local service proxy
        /// </summary>
        /// <param name="localServerName"></param>
        /// <param name="centralServername"></param>
        public static bool GetCentralServerName(string localServerName, out string centralServername)
        {
            // Reported back to the caller, but the proxy builder above ignores this return value
            // and uses only the out parameter.
            bool isCentralServer = false;

            // Find the central server that the local server talks to.
            ILocalService localServiceProxy = LocalServiceProxyCollection.GetLocalServiceProxy(localServerName, true);
            // Both calls are remote calls to the local server, so this method fails if that server
            // cannot be reached.
            isCentralServer = localServiceProxy.IsCentralServer();
            centralServername = localServiceProxy.GetCentralServerName();

            return isCentralServer;
        }
        #endregion
    }
}
