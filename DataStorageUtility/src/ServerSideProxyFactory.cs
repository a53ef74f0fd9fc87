/*
 * Hands out opened WCF client channels for contract T, reusing one ChannelFactory per endpoint
 * configuration name. GetChannel derives that name from the message's Action and To headers and
 * searches a static list under a lock. If no factory matches, it creates and stores a new one,
 * then opens a channel addressed to headers.To. Static fields of a generic class are separate for
 * each T, so each contract type has its own cache.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace DataStorageUtility
{
  public class ServerSideProxyFactory<T>
  {
    /// <summary>
    /// Static and shared by all callers of the same T; GetChannel locks it.
    /// </summary>
    static List<ServerSideProxyFactory<T>> m_proxyFactories = new List<ServerSideProxyFactory<T>>();
    ChannelFactory<T> m_factory;
    string m_serviceEndpoint;

    public ServerSideProxyFactory(MessageHeaders headers)
    {
      ServiceEndpoint = ServiceEndpointFromMessageHeaders(headers);
      // The string constructor of ChannelFactory<T> treats the name as an endpoint configuration
      // name, so each derived name must match a configured client endpoint.
      Factory = new ChannelFactory<T>(ServiceEndpoint);
      // To enable MessageHeader Proxy-GUID pass .
      Factory.Endpoint.Behaviors.Add(new MustUnderstandBehavior(false));
    }

    public static T GetChannel(MessageHeaders headers)
    {
      lock (m_proxyFactories)
      {
        // A linear search; the shown code only ever adds to the list, so it grows by one factory
        // per distinct endpoint name.
        foreach (ServerSideProxyFactory<T> proxyFactory in ProxyFactories)
        {
          if (proxyFactory.IsMatchingFactory(headers))
            return proxyFactory.CreateChannel(headers.To);
        }
        ServerSideProxyFactory<T> newProxyFactory = new ServerSideProxyFactory<T>(headers);
        ProxyFactories.Add(newProxyFactory);
        return newProxyFactory.CreateChannel(headers.To);
      }
    }

    public static bool IsPermissionsCall(string actionHeader)
    {
      return GetContractName(actionHeader).Equals(DataStorageUtils.PermissionsServiceName);
    }

    static List<ServerSideProxyFactory<T>> ProxyFactories
    {
      get { return m_proxyFactories; }
    }

    static string GetContractName(string actionHeader)
    {
      // Drops the operation segment and keeps the one before it. For example, "x/Contract/Op"
      // gives "Contract"; an action with no '/' makes Substring throw.
      string noActionName = actionHeader.Substring(0, actionHeader.LastIndexOf("/"));
      return noActionName.Substring(noActionName.LastIndexOf("/") + 1);
    }

    static string ServiceEndpointFromMessageHeaders(MessageHeaders headers)
    {
      string serviceEndpoint = string.Empty;
      string contractName = GetContractName(headers.Action);
      if (contractName.Equals(DataStorageUtils.DataServiceName) || contractName.Equals(DataStorageUtils.PermissionsServiceName))
      {
        string toString = headers.To.ToString();
        // The last segment of the To URI selects the endpoint. For example, a URI ending in "/R"
        // on the data contract gives "dataService_R".
        string relativePath = toString.Substring(toString.LastIndexOf("/") + 1);
        if (contractName.Equals(DataStorageUtils.DataServiceName))
        {
          serviceEndpoint = "dataService_" + relativePath;
        }
        else
        {
          serviceEndpoint = "permissionsService_" + relativePath;
        }
      }
      else if (contractName.Equals(DataStorageUtils.DownloadServiceName))
      {
        serviceEndpoint = "download";
      }
      else if (contractName.Equals(DataStorageUtils.FilesServiceName))
      {
        serviceEndpoint = "files";
      }
      else if (contractName.Equals(DataStorageUtils.UploadServiceName))
      {
        serviceEndpoint = "upload";
      }
      else
      {
        // An unknown contract raises a FaultException to GetChannel's caller, and no factory is
        // cached.
        throw new FaultException("Invalid Contract: " + contractName);
      }

      return serviceEndpoint;
    }

    bool IsMatchingFactory(MessageHeaders headers)
    {
      // The name is derived again from the headers on every comparison.
      return this.ServiceEndpoint.Equals(ServerSideProxyFactory<T>.ServiceEndpointFromMessageHeaders(headers));
    }

    ChannelFactory<T> Factory
    {
      get { return m_factory; }
      set { m_factory = value; }
    }

    string ServiceEndpoint
    {
      get { return m_serviceEndpoint; }
      set { m_serviceEndpoint = value; }
    }

    T CreateChannel(Uri uri)
    {
      // The channel is opened before it is returned, so the caller receives it ready to use.
      T channel = Factory.CreateChannel(new EndpointAddress(uri));
      ((IClientChannel)channel).Open();
      return channel;
    }
  }
}
