/*
 * Keeps ILocalService client proxies for local servers and wraps a few service calls around them.
 * LocalServiceProxyCollection is a static cache of proxies keyed by server name and a
 * fast-response flag, and DataStorageLocalClientImplementation lazily takes one proxy for the
 * current local server from that cache into a static field. CloseProxy drops that field and closes
 * and clears every cached proxy, so the next call builds new ones; GeneralRetryAlgo calls it after
 * each failed attempt. The central-server lookup and the alive check build their own proxies and
 * bypass the cache.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

using DataStorageDataContract;
using DataStorage.Data;
using System.Collections.Generic;
using DataStorage.Local.ServiceContracts;

namespace CommandServiceClient
{
    public static class LocalServiceProxyCollection
    {
        private class LocalServiceProxyRecord
        {
            public string                       localServerName;
            public bool                         fastResponse;
            public ILocalService                serviceClient;

            public LocalServiceProxyRecord(string strLocalServerName, bool bFastResponse, ILocalService client)
            {
                localServerName = strLocalServerName;
                fastResponse    = bFastResponse;
                serviceClient   = client;
            }
        }

        /// <summary>
        /// Searched linearly on each lookup; entries are only added by GetLocalServiceProxy and
        /// only removed all at once by DeleteAllProxies.
        /// </summary>
        private static List<LocalServiceProxyRecord> sLocalServiceProxies = new List<LocalServiceProxyRecord>();

        /// <summary>
        /// Returns the first cached proxy whose name matches, ignoring case under the current
        /// culture, and whose flag matches; otherwise builds one on the FastResponseLocal or Local
        /// endpoint and caches it. For example "ServerA" then "servera", both with false, share one
        /// proxy, while "ServerA" with true gets a second.
        /// </summary>
        public static ILocalService GetLocalServiceProxy(string localServerName, bool bFastResponse)
        {
            foreach (LocalServiceProxyRecord record in sLocalServiceProxies)
            {
                if (record.localServerName.Equals(localServerName, StringComparison.CurrentCultureIgnoreCase) &&
                    record.fastResponse == bFastResponse)
                {
                    return record.serviceClient;
                }
            }

            LocalServiceProxyRecord recordNew = new LocalServiceProxyRecord(localServerName, bFastResponse,
                ProxyGenerator<ILocalService>.Proxy((bFastResponse ? ProxyEndpoint.FastResponseLocal : ProxyEndpoint.Local), localServerName));
            sLocalServiceProxies.Add(recordNew);
            return recordNew.serviceClient;
        }

        public static void DeleteAllProxies()
        {
            foreach (LocalServiceProxyRecord record in sLocalServiceProxies)
            {
                IClientChannel client = (IClientChannel)record.serviceClient;
                DataStorageUtility.DataStorageUtils.CloseProxy(ref client);
                record.serviceClient = (ILocalService)client;
            }
            // Emptying the list makes the next lookup create a fresh proxy instead of returning a
            // closed one.
            sLocalServiceProxies.Clear();
        }
    }

    public static class DataStorageLocalClientImplementation
    {
        private static ILocalService m_serviceClient;
        /// <summary>
        /// Fetched on first use; if the lookup throws, the message is logged, the field stays null
        /// and the exception is rethrown, so the next access tries again.
        /// </summary>
        private static ILocalService ServiceClient
        {
            get
            {
                if (m_serviceClient == null)
                {
                    try
                    {
                        m_serviceClient = LocalServiceProxyCollection.GetLocalServiceProxy(
                            ServerInfo.currentLocalServer(), false);
                    }
                    catch (Exception ex)
                    {
                        DataStorageClientUtils.LogMessage(ex.Message);
                        m_serviceClient = null;
                        throw;
                    }
                }
                return m_serviceClient;
            }
            set { m_serviceClient = value; }
        }

        public static void CloseProxy()
        {
            // The field holds a proxy taken from the cache, so it is cleared along with the cache;
            // otherwise ServiceClient would keep handing out a closed channel.
            m_serviceClient = null;

            LocalServiceProxyCollection.DeleteAllProxies();
        }

        public static string GetCentralServerName()
        {
            return ServiceClient.GetCentralServerName();
        }

        /// <param name="needNameOfCentral">Check again to see if localServerName is central</param>
        /// <returns>Is localServerName central server</returns>
        public static bool GetCentralServerName(string localServerName, bool needNameOfCentral, out string centralServerName)
        {
            bool bIsCentral = false;

            try
            {
                bIsCentral = ProxyGenerator<ILocalService>.GetCentralServerName(localServerName, out centralServerName);
            }
            catch (EndpointNotFoundException)
            {
                // An unreachable endpoint makes the given server count as its own central server.
                centralServerName = localServerName;
                bIsCentral        = true;
            }

            // Example: if A names B as central and is not central itself, B is asked too; only
            // when that call returns true is centralServerName replaced with B's answer, and any
            // failure there is logged and leaves B.
            if (needNameOfCentral && !bIsCentral)
            {
                try
                {
                    string strCentralOfCentral = null;
                    if (ProxyGenerator<ILocalService>.GetCentralServerName(centralServerName, out strCentralOfCentral))
                    {
                        centralServerName = strCentralOfCentral;
                    }
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage(e.Message);
                }
            }

            return bIsCentral;
        }

        public static bool IsServiceAlive()
        {
            bool alive = false;
            IClientChannel channel = null;
            try
            {
                // Uses a new fast-response proxy rather than the cache and closes it in finally
                // even when the call throws; channel is still null if creating the proxy throws.
                ILocalService client = ProxyGenerator<ILocalService>.Proxy(ProxyEndpoint.FastResponseLocal);
                // to surely close proxy
                // cannot use using statement directly since it's not for interface type
                channel = (IClientChannel)client;
                alive = client.IsServiceAlive();
            }
            finally
            {
                DataStorageUtility.DataStorageUtils.CloseProxy(ref channel);
            }

            return alive;
        }
    }
}
