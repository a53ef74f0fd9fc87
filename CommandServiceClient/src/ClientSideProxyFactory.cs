using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

using DataStorageUtility;

namespace CommandServiceClient
{
    /// <summary>
    /// class that implements the factory pattern to create channels.  Should be initialized with the service
    /// contract T, as well as the configuration which defines the connection to be made
    /// </summary>
    /// <typeparam name="T">service contract type</typeparam>
    internal class ClientSideProxyFactory<T>
    {
        /// <summary>
        /// One factory per binding name, shared by every caller of a given contract T. The list is
        /// a static List that GetChannel locks, so concurrent first calls add one factory.
        /// </summary>
        private static List<ClientSideProxyFactory<T>> m_proxyFactories = new List<ClientSideProxyFactory<T>>();
        private ChannelFactory<T> m_factory;

        /// <summary>
        /// constructor for the client-side proxy factory.
        /// </summary>
        /// 
        /// <param name="endpoint"></param>
        public ClientSideProxyFactory(ProxyEndpoint endpoint)
        {
            // The factory is built from the binding alone. The address is supplied for each
            // channel when CreateChannel is called.
            Factory = new ChannelFactory<T>(GetBinding(endpoint));

            // The non-streaming permissions endpoints, central and via the local server, share one
            // factory and lift the object-graph item limit, since they can return large object
            // graphs without streaming.
            if (endpoint == ProxyEndpoint.NonStreamingPermissionsCentral || endpoint == ProxyEndpoint.NonStreamingPermissionsViaLocal)
            {
                // Get all the operation descriptions in the contract.
                foreach (OperationDescription op in Factory.Endpoint.Contract.Operations)
                {
                    // Get the serializer behavior
                    var dataContractBehavior =
                        op.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>()
                        as System.ServiceModel.Description.DataContractSerializerOperationBehavior;

                    if (dataContractBehavior != null)
                    {
                        dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the channel if the endpoint uri is known.  Will attempt a network connection with the
        /// configuration for the endpoint depending on where the endpoint resides.
        /// </summary>
        /// 
        /// <param name="endpoint">the endpoint at which to connect</param>
        /// <param name="address">the endpoint address for the connection</param>
        /// 
        /// <returns>a proxy connected to the service specified in the config of type T</returns>
        public static T GetChannel(ProxyEndpoint endpoint, EndpointAddress address)
        {
            return GetChannel(endpoint, address, null);
        }

        /// <summary>
        /// Retrieves the channel if the endpoint uri is known; will crease the channel (and open it) if not already exists.
        /// Will attempt a network connection with the configuration for the endpoint depending on where the 
        /// endpoint resides.
        /// </summary>
        /// 
        /// <param name="endpoint">the endpoint at which to connect</param>
        /// <param name="address">the endpoint address for the connection</param>
        /// 
        /// <returns>a proxy connected to the service specified in the config of type T</returns>
        public static T GetChannel(ProxyEndpoint endpoint, EndpointAddress address, Uri uri)
        {
            // Factories are reused by binding name, not by endpoint. For example,
            // StreamingDataCentral and Upload share one TCP streaming factory, and the
            // constructor-time tweaks are the same for every endpoint of a binding name.
            string bindingName = GetBindingName(endpoint);

            lock (m_proxyFactories)
            {
                foreach (ClientSideProxyFactory<T> factory in ProxyFactories)
                {
                    if (factory.IsMatchingFactory(bindingName))
                    {
                        return factory.CreateChannel(address, uri);
                    }
                }

                // The creation-time setup is given to all endpoints of a binding name alike, so it
                // does not depend on which endpoint asked first.
                ClientSideProxyFactory<T> newFactory = new ClientSideProxyFactory<T>(endpoint);
                ProxyFactories.Add(newFactory);
                return newFactory.CreateChannel(address, uri);
            }
        }

        /// <summary>
        /// Property that returns the factory list.
        /// </summary>
        private static List<ClientSideProxyFactory<T>> ProxyFactories
        {
            get { return m_proxyFactories; }
        }

        /// <summary>
        /// This function returns the classic-binding names given an well-defined endpoint reference.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        private static string GetBindingName(ProxyEndpoint endpoint)
        {
            // Must map endpoints to the same groups as GetBinding. Otherwise IsMatchingFactory
            // would compare against a different binding's name and keep creating new factories.
            switch (endpoint)
            {
                case ProxyEndpoint.StreamingDataViaLocal:
                case ProxyEndpoint.StreamingDataCentral:
                case ProxyEndpoint.Download:
                case ProxyEndpoint.Files:
                case ProxyEndpoint.StreamingPermissionsViaLocal:
                case ProxyEndpoint.StreamingPermissionsCentral:
                case ProxyEndpoint.Upload:
                case ProxyEndpoint.Local:
                    return DataStorageUtils.BindingNameTcpStreaming;
                case ProxyEndpoint.FastResponseData:
                case ProxyEndpoint.FastResponsePermissions:
                case ProxyEndpoint.FastResponseLocal:
                    return DataStorageUtils.BindingNameFastResponse;
                case ProxyEndpoint.NonStreamingPermissionsViaLocal:
                case ProxyEndpoint.NonStreamingPermissionsCentral:
                    return DataStorageUtils.BindingNameTcpNonStreaming;
                case ProxyEndpoint.Unknown:
                default:
                    throw new CommunicationException("Unknown endpoint: " + endpoint.ToString());
            }
        }
        /// <summary>
        /// Determines if the factory object is a factory object for the bindingName (should only have one matching
        /// factory object for a given binding name).  Eliminates the need to keep a dictionary with exactly one key
        /// for each binding, simplifying this array for multiple, (potentially) conflicting bindings.
        /// </summary>
        /// <param name="bindingName">the name of the binding</param>
        /// <returns>true if the binding matches the factory object</returns>
        private bool IsMatchingFactory(string bindingName)
        {
            // Case-sensitive comparison against the Name of the binding built by GetBinding.
            return Factory.Endpoint.Binding.Name.Equals(bindingName);
        }

        /// <summary>
        /// Returns the wrapped channel factory.
        /// </summary>
        private ChannelFactory<T> Factory
        {
            get { return m_factory; }
            set { m_factory = value; }
        }

        /// <summary>
        /// This function returns the classic-binding object given a well-defined endpoint identifier.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        private static NetTcpBinding GetBinding(ProxyEndpoint endpoint)
        {
            switch (endpoint)
            {
                case ProxyEndpoint.StreamingDataViaLocal:
                case ProxyEndpoint.StreamingDataCentral:
                case ProxyEndpoint.Download:
                case ProxyEndpoint.Files:
                case ProxyEndpoint.StreamingPermissionsViaLocal:
                case ProxyEndpoint.StreamingPermissionsCentral:
                case ProxyEndpoint.Upload:
                case ProxyEndpoint.Local:
                    return DataStorageUtils.GetTcpStreamingBinding();
                case ProxyEndpoint.FastResponseData:
                case ProxyEndpoint.FastResponsePermissions:
                case ProxyEndpoint.FastResponseLocal:
                    return DataStorageUtils.GetTcpFastResponseBinding();
                case ProxyEndpoint.NonStreamingPermissionsViaLocal:
                case ProxyEndpoint.NonStreamingPermissionsCentral:
                    return DataStorageUtils.GetTcpNonStreamingBinding();
                case ProxyEndpoint.Unknown:
                default:
                    throw new CommunicationException("Unknown endpoint: " + endpoint.ToString());
            }
        }

        /// <summary>
        /// Creates the channel, opens it and returns it.
        /// </summary>
        /// <param name="address">the endpoint address for the channel</param>
        /// <returns>the typed client-side proxy to the service</returns>
        private T CreateChannel(EndpointAddress address)
        {
            return CreateChannel(address, null);
        }

        /// <summary>
        /// A non-null uri is passed as the via address, so the channel connects there while still
        /// addressing the logical endpoint. Either way, the channel is opened before it is
        /// returned.
        /// </summary>
        private T CreateChannel(EndpointAddress address, Uri uri)
        {
            T proxy = default(T);

            if (uri != null)
            {
                proxy = Factory.CreateChannel(address, uri);
            }
            else
            {
                proxy = Factory.CreateChannel(address);
            }

            ((IClientChannel)proxy).Open();
            return proxy;
        }
    }
}
