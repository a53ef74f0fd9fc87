/*
 * Client-side calls to the data service. Most operations go through one of two cached proxies: one
 * for the central streaming data endpoint and one for the streaming endpoint via the local server.
 * Each is created on first use and kept in a static field until CloseProxy. Overloads that take a
 * server name build a private proxy for that one call and close it in a finally block, so nothing
 * from them is cached. Both download paths end in performDownload, which streams the reply into a
 * local file.
 */
using System;
using System.IO;
using System.Collections;
using System.ServiceModel;
using System.ServiceModel.Channels;

using DataStorageDataContract;
using DataStorage.Data.ServiceContracts;
using DataStorage.Data;
using DataStorageUtility;

namespace CommandServiceClient
{
    public static class DataStorageDataClientImplementation
    {
        /// <summary>
        /// Cached proxies shared by every caller in the process. Null means not yet created or
        /// closed, and the getters below rebuild them on the next access.
        /// </summary>
        static IDataService m_serviceClientCentral = null;
        static IDataService m_serviceClientViaLocal = null;

        static IDataService ServiceClientCentral
        {
            get
            {
                if (m_serviceClientCentral == null)
                {
                    // If creation fails, the message is logged, the field is left null and the
                    // exception is rethrown, so the next access tries again instead of keeping a
                    // broken proxy.
                    try
                    {
                        m_serviceClientCentral = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral);
                    }
                    catch (System.Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e.Message);
                        m_serviceClientCentral = null;
                        throw;
                    }
                }
                return m_serviceClientCentral;
            }
            set
            {
                m_serviceClientCentral = value;
            }
        }

        static IDataService ServiceClientViaLocal
        {
            get
            {
                // Same lazy creation and retry-on-failure rule as ServiceClientCentral, for the
                // via-local streaming endpoint.
                if (m_serviceClientViaLocal == null)
                {
                    try
                    {
                        m_serviceClientViaLocal = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataViaLocal);
                    }
                    catch (System.Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e.Message);
                        m_serviceClientViaLocal = null;
                        throw;
                    }
                }
                return m_serviceClientViaLocal;
            }
            set
            {
                m_serviceClientViaLocal = value;
            }
        }

        /// <summary>
        /// This is the only public proxy closing method.
        /// This method would shut down all DataStorage service proxies created by this application instance.
        /// </summary>
        public static void CloseProxy()
        {
            // Each cached field is set back from what CloseProxy leaves in its ref argument; if
            // that is null, the matching getter builds a fresh proxy on the next call.
            IClientChannel proxy = m_serviceClientCentral as IClientChannel;
            DataStorageUtils.CloseProxy(ref proxy);
            m_serviceClientCentral = proxy as IDataService;

            proxy = m_serviceClientViaLocal as IClientChannel;
            DataStorageUtils.CloseProxy(ref proxy);
            m_serviceClientViaLocal = proxy as IDataService;
        }

        public static bool DownloadFile(ServiceSessionToken sessionToken, string strServerSrcFile, string strLocalDestFile)
        {
            IDataService proxy = ServiceClientViaLocal;

            // Files whose name starts with the element permissions temp prefix, compared
            // case-insensitively, are fetched through the central proxy; every other file goes
            // through the via-local proxy.
            if (Path.GetFileName(strServerSrcFile).StartsWith(DataStorageUtils.elementPermissionsTempFilePrefix(), StringComparison.InvariantCultureIgnoreCase))
            {
                proxy = ServiceClientCentral;
            }

            // The session token travels inside the requested path after a '|' separator; for
            // example, "model.dat" with a token whose ToString is "abc" is sent as
            // "model.dat|abc".
            strServerSrcFile += "|" + sessionToken.ToString();

            return performDownload(ref proxy, strServerSrcFile, strLocalDestFile);
        }

        public static bool DownloadFileWithPrivateProxy(ServiceSessionToken token, string sourceFile, string targetFile, string localServer)
        {
            IClientChannel proxy = null;
            try
            {
                IDataService ser = null;
                // With no server name the default via-local endpoint is used; otherwise the proxy
                // is aimed at the named server.
                if (String.IsNullOrEmpty(localServer))
                {
                    ser = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataViaLocal);
                }
                else
                {
                    //Given Server Address.
                    ser = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataViaLocal, localServer);
                }
                sourceFile += "|" + token.ToString();
                // A second reference to the same proxy, typed as IClientChannel, is what the
                // finally block closes, so the channel is closed whether the download succeeds or
                // throws.
                proxy = ser as IClientChannel;
                return performDownload(ref ser, sourceFile, targetFile);
            }
            catch (System.Exception e)
            {
                DataStorageClientUtils.LogMessage(e.Message);
                throw;
            }
            finally
            {
                DataStorageUtils.CloseProxy(ref proxy);
            }
        }

        /// <summary>
        /// Streams the service reply for sourceFile into targetFile and returns true; every failure
        /// surfaces as an exception rather than as a false result.
        /// </summary>
        private static bool performDownload(ref IDataService proxy, string sourceFile, string targetFile)
        {
            using (FileDownloadMessageStream reply = proxy.DownloadFile(new FileDownloadMessage(sourceFile)))
            {
                // A reply without a stream is treated as a communication failure before any local
                // file is created or overwritten.
                if (reply.Stream == null)
                    throw new CommunicationException("Null stream returned");

                // Create Directory if needed.
                string targetDir = Path.GetDirectoryName(targetFile);
                // A bare file name has no directory part, so no directory is created and the file
                // is written relative to the current directory.
                if (!String.IsNullOrEmpty(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                DateTime dt = DateTime.Now;
                DataStorageClientUtils.LogMessage(String.Format("Time: {0}:{1:d3} Beginning to download: {2}", dt.ToString("M/d/yyyy HH:mm:ss"), dt.Millisecond, sourceFile));

                // FileMode.Create truncates an existing file of the same name, so its old content
                // is replaced, not appended to.
                using (FileStream fs = File.Open(targetFile, FileMode.Create, FileAccess.Write))
                {
                    int bytesRead = 0;
                    do
                    {
                        const int chunkSize = 16 * 1024;
                        byte[] buffer = new byte[chunkSize];
                        // Read may return fewer bytes than requested, so only a return of 0 ends
                        // the loop; for example, a 40,000-byte stream read in full chunks takes
                        // 16,384 + 16,384 + 7,232 bytes and then a final read of 0.
                        bytesRead = reply.Stream.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            fs.Write(buffer, 0, bytesRead);
                        }
                    }
                    while (bytesRead > 0);
                }
            }

            return true;
        }

        public static DataStorage.Data.ValidationStatus GetListOfModelDataFilesWithoutLocking_2012(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles)
        {
            return ServiceClientCentral.GetListOfModelDataFilesWithoutLocking_2012(sessionToken, out modelDataFiles);
        }

        /// <summary>
        /// Per-call variant: a proxy for the central streaming endpoint at localServer is built and
        /// closed in finally, leaving the cached ServiceClientCentral untouched.
        /// </summary>
        public static DataStorage.Data.ValidationStatus GetListOfModelDataFilesWithoutLocking_2012(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles, string localServer)
        {
            IClientChannel proxy = null;
            DataStorage.Data.ValidationStatus result = DataStorage.Data.ValidationStatus.Fail;
            try
            {
                IDataService ser = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral, localServer);
                proxy = ser as IClientChannel;

                result = ser.GetListOfModelDataFilesWithoutLocking_2012(sessionToken, out modelDataFiles);
            }
            finally
            {
                DataStorageUtils.CloseProxy(ref proxy);
            }

            return result;
        }

        public static bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            return ServiceClientCentral.ModelExists(sessionToken);
        }

        public static bool FolderExists(ServiceSessionToken sessionToken, string strFolderPath)
        {
            return ServiceClientCentral.FolderExists(sessionToken, strFolderPath);
        }

        public static bool IsValidServerModelPath(ServiceModelSessionToken sessionToken)
        {
            return ServiceClientCentral.IsValidServerModelPath(sessionToken);
        }

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions)
        {
            return ServiceClientCentral.LockData(sessionToken, lockOptions, true);
        }

        /// <summary>
        /// Same per-call pattern as the list overload; the proxy is closed after LockData returns
        /// or throws.
        /// </summary>
        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, string localServer)
        {
            IClientChannel proxy = null;
            try
            {
                IDataService ser = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral, localServer);
                proxy = ser as IClientChannel;
                return ser.LockData(sessionToken, lockOptions, true);
            }
            finally
            {
                DataStorageUtils.CloseProxy(ref proxy);
            }
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            return ServiceClientCentral.UnlockData(sessionToken);
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, string localServer)
        {
            IClientChannel proxy = null;
            try
            {
                IDataService ser = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral, localServer);
                proxy = ser as IClientChannel;
                return ser.UnlockData(sessionToken);
            }
            finally
            {
                DataStorageUtils.CloseProxy(ref proxy);
            }
        }

        public static bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            return ServiceClientCentral.IsDataLocked(sessionToken);
        }

        public static IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminMessage request)
        {
            return ServiceClientCentral.IsModelLockedByAdmin(request);
        }

        /// <summary>
        /// Uses the cached via-local streaming proxy, whereas the overload below queries the named
        /// server through a fast-response endpoint with a proxy of its own.
        /// </summary>
        public static bool IsServiceAlive(ServiceSessionToken sessionToken)
        {
            return ServiceClientViaLocal.IsServiceAlive(sessionToken);
        }

        public static bool IsServiceAlive(ServiceSessionToken sessionToken, string localServerName)
        {
            bool isAlive = false;
            IClientChannel proxy = null;
            try
            {
                IDataService ser = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.FastResponseData, localServerName);
                proxy = ser as IClientChannel;
                isAlive = ser.IsServiceAlive(sessionToken);
            }
            finally
            {
                DataStorageUtils.CloseProxy(ref proxy);
            }
            // False comes back only when the service answers false; an exception from creating the
            // proxy or from the call propagates after the proxy is closed.
            return isAlive;
        }

        public static int GetMaxModelPathLength(ServiceSessionToken sessionToken)
        {
            return ServiceClientCentral.GetMaxModelPathLength(sessionToken);
        }

        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken)
        {
            return ServiceClientCentral.ModelDataFormatVersion_2012(sessionToken);
        }

        /// <summary>
        /// Per-call proxy for the named server, closed in finally, leaving the cached central proxy
        /// untouched.
        /// </summary>
        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken, string localServer)
        {
            IClientChannel proxy = null;
            DataFormatVersion version = DataFormatVersion.Unknown;

            try
            {
                IDataService ser = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral, localServer);

                proxy = ser as IClientChannel;

                version = ser.ModelDataFormatVersion_2012(sessionToken);
            }
            finally
            {
                DataStorageUtils.CloseProxy(ref proxy);
            }

            return version;
        }
    }
}
