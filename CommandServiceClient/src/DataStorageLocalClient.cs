/*
 * Calls into DataStorageLocalClientImplementation through one shared, lazily created Retry object
 * and turns any failure into an exception of this library. ServerCommandSkippedException is
 * rethrown as is, failures that DataStorageExceptionHandlerUtility classes as communication
 * problems become ServerCommunicationException, and all others become ServerDataException.
 * IsServiceAlive instead reports an unreachable service as false.
 */
using CommandServiceClient.Exceptions;
using CommandServiceClient;
using System;

namespace CommandServiceClient
{
    public static class DataStorageLocalClient
    {
        /// <summary>
        /// Shared by every method here; stays null until the Retry property is first read.
        /// </summary>
        static Retry m_retryObj = null;

        static Retry Retry
        {
            get
            {
                // Built on first read, so assigning null through the setter makes the next read
                // create a fresh default Retry.
                if (m_retryObj == null)
                {
                    m_retryObj = new Retry(new GeneralRetryAlgo(1));
                }
                return m_retryObj;
            }
            set
            {
                m_retryObj = value;
            }
        }

        /// <summary>
        /// Never returns normally, since every branch throws, so code after a caller's catch runs
        /// only when the service call succeeded.
        /// </summary>
        private static void handleException(Exception e)
        {
            if (e is ServerCommandSkippedException)
            {
                throw e;
            }
            if (DataStorageExceptionHandlerUtility.IsServiceCommunicationException(e))
            {
                DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e);
            }
            else
            {
                DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
            }
        }

        public static string GetCentralServerName()
        {
            // The empty default is returned only if the retried call itself yields it; any failure
            // leaves the method by throwing.
            string centralSrvrName = string.Empty;
            try
            {
                Retry.delString svcCall = DataStorageLocalClientImplementation.GetCentralServerName;
                centralSrvrName = Retry.RetStringNoParam(svcCall);
            }
            catch (Exception e)
            {
                handleException(e);
            }
            return centralSrvrName;
        }

        /// <summary>
        /// Wrapper around service interface
        /// </summary>
        /// <param name="localServerName"></param>
        /// <param name="needNameOfCentral"></param>
        /// <param name="centralServerName"></param>
        /// <returns></returns>
        public static bool GetCentralServerName(String localServerName, bool needNameOfCentral, out String centralServerName)
        {
            bool dataEnabled = false;
            // Assigned before the try because the compiler cannot see that handleException always
            // throws, and an out parameter must be set on every path.
            centralServerName = string.Empty;
            try
            {
                Retry.delBoolSTUiio<string, bool, string> svcCall = DataStorageLocalClientImplementation.GetCentralServerName;
                dataEnabled = Retry.RetBoolThreeDiffParamIIO<string, bool, string>(svcCall, localServerName, needNameOfCentral, out centralServerName);
            }
            catch (Exception e)
            {
                handleException(e);
            }
            return dataEnabled;
        }

        public static bool IsServiceAlive()
        {
            //when user has modified settings by deleting some vital information or deleted the setting file
            //the retry mechanism will go ahead and fix things. here we chose to ignore the creation
            //or error in settings file
            bool alive = false;
            // A timeout or a missing endpoint is caught ahead of the general handler and yields
            // false; any other failure still throws through handleException.
            try
            {
                Retry.delBool svcCall = DataStorageLocalClientImplementation.IsServiceAlive;
                alive = Retry.RetBoolNoParam(svcCall);
            }
            catch (System.TimeoutException)
            {
                alive = false;
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                alive = false;
            }
            catch (Exception e)
            {
                handleException(e);
            }
            return alive;
        }
    }
}
