/*
 * Resolves and caches the local server name from a user- or machine-scope environment variable
 * and, through it, the central server name reported by that local server. The two static fields
 * are shared caches. currentCentralServer calls currentLocalServer first, and
 * setCurrentLocalServer writes the user variable and then refreshes both fields. Failed lookups
 * are logged and yield empty strings, except in setCurrentLocalServer, which passes errors from
 * the server queries to handleException.
 */
using System;
using CommandServiceClient.Exceptions;
using DataStorageUtility;
using DataStorageDataContract;
using CommandServiceClient.Properties;

namespace CommandServiceClient
{
    public static class ServerInfo
    {
        /// <summary>
        /// Cached names. An empty value means unknown or none, and the readers below recompute it
        /// on every call until it becomes non-empty.
        /// </summary>
        static string RevitLocalServer = string.Empty;
        static string RevitCentralServer = string.Empty;

        /// <summary>
        /// Reads the user-scope variable, then the machine-scope one only when the user value is
        /// null or empty. A failure in either read is logged and gives an empty string, while an
        /// unset variable gives null.
        /// </summary>
        private static string localServer()
        {
            string localServer = string.Empty;
            try
            {
                localServer = Environment.GetEnvironmentVariable(
                                    DataStorageUtils.RevitLocalServerEnvironmentVariable,
                                    EnvironmentVariableTarget.User);
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("ServerInfo.getLocalServer failed to get " + DataStorageUtils.RevitLocalServerEnvironmentVariable + " user environment variable.");
                DataStorageDataClient.outputExceptionMessageToLogFile(e);
                return string.Empty;
            }

            if (string.IsNullOrEmpty(localServer))
            {
                try
                {
                    localServer = Environment.GetEnvironmentVariable(
                                        DataStorageUtils.RevitLocalServerEnvironmentVariable,
                                        EnvironmentVariableTarget.Machine);
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage("ServerInfo.getLocalServer failed to get " + DataStorageUtils.RevitLocalServerEnvironmentVariable + " system environment variable.");
                    DataStorageDataClient.outputExceptionMessageToLogFile(e);
                    return string.Empty;
                }
            }

            return localServer;
        }

        public static string currentLocalServer()
        {
            if (String.IsNullOrEmpty(RevitLocalServer))
            {
                RevitLocalServer = localServer();
                // A null from localServer leaves the cache null, which IsNullOrEmpty above treats
                // as unset, so the variable is read again on the next call.
                if (null == RevitLocalServer)
                {
                    return string.Empty;
                }

                RevitLocalServer = RevitLocalServer.Trim();

                // The resource STR_NONE or the literal None, ignoring case after trimming, means
                // no local server; for example "  none " becomes empty. A name that fails the
                // well-formed check is also discarded.
                if (RevitLocalServer.Equals(Resources.STR_NONE, StringComparison.CurrentCultureIgnoreCase) ||
                    RevitLocalServer.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                {
                    RevitLocalServer = string.Empty;
                }
                else if (!DataStorageUtils.isWellFormedServerName(RevitLocalServer))
                {
                    RevitLocalServer = string.Empty;
                }
            }
            return RevitLocalServer;
        }

        public static string currentCentralServer(ServiceSessionToken sessionToken)
        {
            if (String.IsNullOrEmpty(RevitCentralServer))
            {
                RevitCentralServer = string.Empty;

                // Without a local server the central name stays empty; the session token is used
                // only for the liveness check.
                string localServer = currentLocalServer();
                if (!string.IsNullOrEmpty(localServer))
                {
                    try
                    {
                        if (DataStorageDataClient.IsServiceAlive(sessionToken, localServer))
                        {
                            // The out argument writes the central name straight into the cached
                            // field.
                            DataStorageLocalClient.GetCentralServerName(localServer, true, out RevitCentralServer);
                        }
                        else
                        {
                            RevitCentralServer = string.Empty;
                            DataStorageClientUtils.LogMessage("ServerInfo.initializeServerNames local server " + localServer + " is not alive.");
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Lookup errors are logged and swallowed, so callers get an empty name and
                        // a later call retries.
                        RevitCentralServer = string.Empty;
                        DataStorageClientUtils.LogMessage("ServerInfo.initializeServerNames failed to get central server name for local server " + localServer);
                        DataStorageDataClient.outputExceptionMessageToLogFile(e);
                    }
                }
            }
            return RevitCentralServer;
        }

        public static bool setCurrentLocalServer(ServiceSessionToken sessionToken, string newLocalServer)
        {
            // An empty request stores STR_NONE in the variable, which currentLocalServer later
            // reads back as no local server.
            if (String.IsNullOrEmpty(newLocalServer))
            {
                newLocalServer = Resources.STR_NONE;
            }

            bool envVarSet = false;
            try
            {
                Environment.SetEnvironmentVariable(
                    DataStorageUtils.RevitLocalServerEnvironmentVariable, newLocalServer, EnvironmentVariableTarget.User);
                // The write counts as done only if reading the user variable back gives the same
                // string.
                envVarSet = (Environment.GetEnvironmentVariable(
                    DataStorageUtils.RevitLocalServerEnvironmentVariable, EnvironmentVariableTarget.User) == newLocalServer);
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("ServerInfo.setCurrentLocalServer failed to set " + DataStorageUtils.RevitLocalServerEnvironmentVariable + " user environment variable.");
                DataStorageDataClient.outputExceptionMessageToLogFile(e);
                return false;
            }

            try
            {
                // If the read-back did not match, both caches keep their old values and false is
                // returned.
                if (envVarSet)
                {
                    if (newLocalServer != Resources.STR_NONE)
                    {
                        RevitLocalServer = newLocalServer;
                        // When the new server is not alive, or a check below throws, the central
                        // name is cleared so a stale central server is not kept.
                        if (DataStorageDataClient.IsServiceAlive(sessionToken, RevitLocalServer))
                        {
                            DataStorageLocalClient.GetCentralServerName(RevitLocalServer, true, out RevitCentralServer);
                        }
                        else
                        {
                            RevitCentralServer = string.Empty;
                        }
                    }
                    else
                    {
                        RevitLocalServer = string.Empty;
                        RevitCentralServer = string.Empty;
                    }
                }
            }
            catch (System.Exception e)
            {
                // RevitLocalServer may already hold the new name here; only the central name is
                // cleared before the error is handled.
                RevitCentralServer = string.Empty;
                handleException(e);
                return false;
            }



            return envVarSet;
        }

        private static void handleException(System.Exception e)
        {
            // ServerCommandSkippedException is rethrown after a debug assertion. Other errors go
            // to the communication handler when the utility classifies them as communication
            // failures, and to the data handler otherwise.
            if (e is ServerCommandSkippedException)
            {
                System.Diagnostics.Debug.Assert(false);
                throw e;
            }
            else if (DataStorageExceptionHandlerUtility.IsServiceCommunicationException(e))
            {
                DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e);
            }
            else
            {
                DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
            }
        }

    }
}
