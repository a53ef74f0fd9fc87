/*
 * Client-side entry points for a remote data storage service, covering file download, model file
 * listing, model and folder existence checks, model locking and service liveness. Each public
 * method wraps the matching DataStorageDataClientImplementation method in a delegate and passes
 * it, with its arguments, to a Retry helper; on success the helper's result is returned unchanged.
 * Any exception that escapes is sent to handleException or to a lock-specific handler, which route
 * it to DataStorageExceptionHandlerUtility or rethrow it. If that handling returns normally, the
 * method returns a fixed fallback such as false, Invalid, DatabaseUnLocked, 0 or VersionUntagged.
 * Most overloads that take a local server name fall back to the overload without one when the name
 * is null or empty. A lock database exception type with a kind code is declared at the end.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Linq;

using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Xml.Schema;
using System.ServiceModel.Description;

using DataStorage;
using DataStorage.Data;
using DataStorage.Data.ServiceContracts;
using CommandServiceClient;
using DataStorageDataContract;
using DataStorageUtility;
 
namespace CommandServiceClient
{
    /// <summary>
    /// Form of Retry to encapsulate and invoke data service functions
    /// </summary>
    public static class DataStorageDataClient
    {
        /// <summary>
        /// Backing field for the Retry property; it stays null until the getter first runs or a
        /// value is assigned through the setter.
        /// </summary>
        private static Retry m_retryObj;
        /// <summary>
        /// Builds the Retry wrapper lazily on first read and returns that same instance on later
        /// reads; assigning null makes the next read build a fresh one with the same
        /// GeneralRetryAlgo argument.
        /// </summary>
        private static Retry Retry
        {
            get
            {
                if ( m_retryObj == null )
                {
                    m_retryObj = new Retry( new GeneralRetryAlgo(1));
                }
                return m_retryObj;
            }
            set
            {
                m_retryObj = value;
            }
        }

        /// <summary>
        /// Output exception message to local data storage log file
        /// </summary>
        /// <param name="e"></param>
        public static void outputExceptionMessageToLogFile( System.Exception e )
        {
            // Spacer grows by two spaces per level of nesting. For example, an Exception wrapping
            // a TimeoutException logs two lines: the outer one prefixed by two spaces and the
            // inner one by four, each as "full type name: message".
            string strSpacer = string.Empty;
            Exception exTemp = e;
            // Walks the InnerException chain until it ends; a null argument logs nothing.
            while ( exTemp != null )
            {
                // Each subsequent exception is indented (nested) by 2 spaces
                strSpacer += "  ";

                DataStorageClientUtils.LogMessage(strSpacer + exTemp.GetType().ToString() + ": " + exTemp.Message);
                exTemp = exTemp.InnerException;
            }

            return;
        }

        /// <summary>
        /// Shared exception router for the public wrappers. Callers return their fallback value
        /// after this call, so that value is only seen when the chosen handler returns instead of
        /// throwing.
        /// </summary>
        private static void handleException( System.Exception e )
        {
            // Tested before the other checks, so a skipped-command exception never reaches either
            // utility handler, whatever else it might match.
            if ( e is CommandServiceClient.Exceptions.ServerCommandSkippedException )
            {
                // Propagates the skip exception to whoever called the public wrapper, so that
                // wrapper returns no fallback value.
                throw e;
            }
            // All these exceptions are derived from System.ServiceModel.CommunicationException
           else if ( DataStorageExceptionHandlerUtility.IsServiceCommunicationException(e) )
           {
               DataStorageExceptionHandlerUtility.HandleServiceCommunicationException( e );
           }
            else // Handle other exception such that each service can handle appropriately
           {
               DataStorageExceptionHandlerUtility.HandleServiceDataException( e );
            }
        }

        public static bool DownloadFile(ServiceSessionToken sessionToken, string strServerSrcFile, string strLocalDestFile)
        {
            try
            {

                // The three-argument delegate matches the implementation's DownloadFile signature;
                // the Retry helper invokes it with the token and both paths.
                Retry.delBoolSTUiii<ServiceSessionToken, string, string> dele = new Retry.delBoolSTUiii<ServiceSessionToken, string, string>(DataStorageDataClientImplementation.DownloadFile);
                return Retry.RetBoolThreeDiffParamIII<ServiceSessionToken, string, string>(dele, sessionToken, strServerSrcFile, strLocalDestFile);
            }
            catch (Exception e)
            {
                handleException(e);
                // Reached only if handleException absorbed the failure; the caller cannot tell
                // this false from a false returned by the service call.
                return false;
            }
        }

        public static bool DownloadFileWithPrivateProxy( ServiceSessionToken token, string sourceFile, string destFile, string localServer )
        {
            try
            {
                // Both file paths and the local server name share the second type parameter, so
                // one two-type delegate covers all four arguments.
                Retry.delBoolSTTTiiii<ServiceSessionToken, string> dele = new Retry.delBoolSTTTiiii<ServiceSessionToken, string>( DataStorageDataClientImplementation.DownloadFileWithPrivateProxy );
                return Retry.RetBoolTwoDiffParamIIII<ServiceSessionToken, string>(dele, token, sourceFile, destFile, localServer);
            }
            catch ( Exception e )
            {
                handleException( e );
                return false;
            }
        }

                /// <summary>
        /// Get the list of model data files without locking the model
        /// </summary>
        /// <returns></returns>
        public static ValidationStatus GetListOfModelDataFilesWithoutLocking_2012( ServiceModelSessionToken sessionToken, out System.Collections.ArrayList modelDataFiles )
        {
            // Fallback result returned only when the exception handler absorbs a failure.
            ValidationStatus status = ValidationStatus.Invalid;
            // Assigned before the try so the out parameter is definitely set even when the Retry
            // call throws.
            modelDataFiles = null;
            try
            {
                Retry.delValStatSTio<ServiceModelSessionToken, System.Collections.ArrayList> dele = new Retry.delValStatSTio<ServiceModelSessionToken, System.Collections.ArrayList>( DataStorageDataClientImplementation.GetListOfModelDataFilesWithoutLocking_2012 );
                // The out list is filled through the Retry helper's own out parameter, so it is
                // only non-null after a successful call.
                return Retry.RetValidationStatusTwoDiffParamIO(dele, sessionToken, out modelDataFiles);
            }
            catch (Exception e)
            {
                handleException(e);                
            }
            return status;
        }

        public static ValidationStatus GetListOfModelDataFilesWithoutLocking_2012( ServiceModelSessionToken sessionToken, out System.Collections.ArrayList modelDataFiles, string localServer )
        {
            // A null or empty server name is treated as no local server and routed to the overload
            // above, which applies its own error handling.
            if ( string.IsNullOrEmpty( localServer ) ) 
            {
                return GetListOfModelDataFilesWithoutLocking_2012(sessionToken, out modelDataFiles);
            }
    
            ValidationStatus status = ValidationStatus.Invalid;
            // Set here as well, because the out parameter must be assigned on the path where the
            // call throws and the handler returns.
            modelDataFiles = null;
            try
            {
                Retry.delValStatSTUioi<ServiceModelSessionToken, System.Collections.ArrayList, string> dele = new Retry.delValStatSTUioi<ServiceModelSessionToken, System.Collections.ArrayList, string>( DataStorageDataClientImplementation.GetListOfModelDataFilesWithoutLocking_2012 );
                return Retry.RetValidationStatusThreeDiffParamIOI(dele, sessionToken, out modelDataFiles, localServer);
            }
            catch (Exception e)
            {
                handleException(e);
            }

            return status;
        }

        public static bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            try
            {
                // Single-argument boolean pattern: the token is the only input and false is the
                // fallback after an absorbed exception.
                Retry.delBoolSi<ServiceModelSessionToken> dele = new Retry.delBoolSi<ServiceModelSessionToken>(DataStorageDataClientImplementation.ModelExists);
                return Retry.RetBoolOneParamI<ServiceModelSessionToken>(dele, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e);
                return false;
            }
        }

        public static bool FolderExists(ServiceSessionToken sessionToken, string strFolderPath)
        {
            try
            {
                Retry.delBoolSTii<ServiceSessionToken, string> dele = new Retry.delBoolSTii<ServiceSessionToken, string>(DataStorageDataClientImplementation.FolderExists);
                return Retry.RetBoolTwoDiffParamII<ServiceSessionToken,string>( dele, sessionToken, strFolderPath );
            }
            catch (FaultException<DataStorage.Data.ArgumentFault>)
            {
                return false;
            }
            catch (Exception e)
            {
                handleException(e);
                return false;
            }

        }

        /// <summary>
        /// Determines whether valid model path exists.  This method is part of creation dialog
        /// and will try to create the directory iff the path conforms to legal syntax. 
        /// Otherwise, this is the same as model exist.  
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <returns></returns>
        public static bool IsValidServerModelPath( ServiceModelSessionToken sessionToken )
        {
            try
            {
                Retry.delBoolSi<ServiceModelSessionToken> dele = new Retry.delBoolSi<ServiceModelSessionToken>( DataStorageDataClientImplementation.IsValidServerModelPath );
                return Retry.RetBoolOneParamI<ServiceModelSessionToken>(dele, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e);
                return false;
            }

        }

        /// <summary>
        /// Checks the exception against the lock conditions in a fixed order and acts on the first
        /// match. Only the contention case changes the caller's status, setting it to
        /// ModelLockedBySomeoneElse. Because the contention test comes before
        /// IsModelLockDBException, an exception satisfying both becomes a status instead of being
        /// handled. Anything unmatched goes to handleException, so skipped-command exceptions are
        /// still rethrown.
        /// </summary>
        private static void handleLockDataException( Exception e, ref LockStatus lockStatus )
        {
            if ( DataStorageExceptionHandlerUtility.IsAdminLockDBException(e) )
            {
                DataStorageExceptionHandlerUtility.HandleAdminLockDBException( e );
            }
            else if ( DataStorageExceptionHandlerUtility.IsModelMissingException(e) )
            {
                DataStorageExceptionHandlerUtility.HandleModelMissingException( e );
            }
            else if ( DataStorageExceptionHandlerUtility.IsAdminLockBusyException(e) )
            {
                DataStorageExceptionHandlerUtility.HandleAdminLockBusyException( e );
            }
            else if ( DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e) )
            {
                lockStatus = LockStatus.ModelLockedBySomeoneElse;
            }
            else if ( DataStorageExceptionHandlerUtility.IsModelLockDBException(e) )
            {
                DataStorageExceptionHandlerUtility.HandleModelLockDBException( e );
            }
            else
            {
                DataStorageDataClient.handleException(e);
            }

        }

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, UInt32 lockOptions)
        {
            // Returned only when the lock handler absorbs the exception; it stays DatabaseUnLocked
            // unless the contention branch replaces it with ModelLockedBySomeoneElse.
            LockStatus lockStatus = LockStatus.DatabaseUnLocked;
            try
            {
                Retry.delLockStatusST<ServiceModelSessionToken, UInt32> dele = new Retry.delLockStatusST<ServiceModelSessionToken, UInt32>( DataStorageDataClientImplementation.LockData );
                return Retry.RetLockStatusTwoDiffParamII(dele, sessionToken, lockOptions);
            }
            catch (Exception e)
            {
                // lockStatus is passed by ref so the handler can turn a contention failure into a
                // returned status instead of an error.
                handleLockDataException(e, ref lockStatus);
            }

            return lockStatus;
        }

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, UInt32 lockOptions, string localServer)
        {
            // Same null-or-empty fallback as the other localServer overloads; the options value
            // passes through unchanged.
            if ( string.IsNullOrEmpty( localServer ) ) 
            {
                return LockData(sessionToken, lockOptions);
            }
            LockStatus lockStatus = LockStatus.DatabaseUnLocked;
            try
            {
                // Three-type delegate form for token, options and server name, matching the
                // implementation's three-parameter LockData.
                Retry.delLockStatusSTV<ServiceModelSessionToken, UInt32, string> dele = new Retry.delLockStatusSTV<ServiceModelSessionToken, UInt32, string>( DataStorageDataClientImplementation.LockData );
                return Retry.RetLockStatusThreeDiffParamIII(dele, sessionToken, lockOptions, localServer);
            }
            catch (Exception e)
            {
                handleLockDataException(e, ref lockStatus);
            }

            return lockStatus;
        }

        /// <summary>
        /// Narrower than the lock handler: there are no model-missing or admin-busy branches, so
        /// those conditions fall through to handleException. Contention is ignored, which leaves
        /// UnlockData returning DatabaseUnLocked.
        /// </summary>
        private static void handleUnlockDataException( Exception e )
        {
            if ( DataStorageExceptionHandlerUtility.IsAdminLockDBException(e) ) 
            {
                DataStorageExceptionHandlerUtility.HandleAdminLockDBException( e );
            }
            else if ( DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e) )
            {
                // Do nothing on client side
            }
            else if ( DataStorageExceptionHandlerUtility.IsModelLockDBException(e) )
            {
                DataStorageExceptionHandlerUtility.HandleModelLockDBException( e );
            }
            else
            {
                DataStorageDataClient.handleException(e);
            }

        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            // Fallback status after an absorbed exception, including the silently ignored
            // contention case.
            LockStatus unlockStatus = LockStatus.DatabaseUnLocked;
            try
            {
                Retry.delLockStatusT<ServiceModelSessionToken> dele = new Retry.delLockStatusT<ServiceModelSessionToken>( DataStorageDataClientImplementation.UnlockData );
                return Retry.RetLockStatusOneParamI(dele, sessionToken);
            }
            catch (Exception e)
            {
                handleUnlockDataException(e);
            }

            return unlockStatus;
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, string localServer)
        {
            // A null or empty server name routes to the single-argument UnlockData.
            if ( string.IsNullOrEmpty( localServer ) ) 
            {
                return UnlockData(sessionToken);
            }
            LockStatus unlockStatus = LockStatus.DatabaseUnLocked;
            try
            {
                // Reuses the two-type lock delegate, here with string as the second type for the
                // server name.
                Retry.delLockStatusST<ServiceModelSessionToken, string> dele = new Retry.delLockStatusST<ServiceModelSessionToken, string>( DataStorageDataClientImplementation.UnlockData );
                return Retry.RetLockStatusTwoDiffParamII(dele, sessionToken, localServer);
            }
            catch (Exception e)
            {
                handleUnlockDataException(e);
            }

            return unlockStatus;
        }

        public static bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            try
            {
                Retry.delBoolSi<ServiceModelSessionToken> dele = new Retry.delBoolSi<ServiceModelSessionToken>( DataStorageDataClientImplementation.IsDataLocked );
                return Retry.RetBoolOneParamI<ServiceModelSessionToken>(dele, sessionToken);
            }
            catch (Exception e)
            {
                // Inline variant of the unlock handling order: admin lock, then contention, then
                // the general model lock check, then the shared router.
                if ( DataStorageExceptionHandlerUtility.IsAdminLockDBException(e) )
                {
                    DataStorageExceptionHandlerUtility.HandleAdminLockDBException( e );
                }
                else if ( DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e) )
                {
                    // Do nothing on client side.  Data is locked by someone else, return falsely to indicate data is not locked
                }
                else if ( DataStorageExceptionHandlerUtility.IsModelLockDBException(e) )
                {
                    DataStorageExceptionHandlerUtility.HandleModelLockDBException( e );
                }
                else
                {
                    DataStorageDataClient.handleException(e);
                }

            }

            // Every absorbed exception, not only contention, ends here and reports the data as not
            // locked.
            return false;
        }

        public static bool IsModelLockedByAdmin(ServiceModelSessionToken sessionToken, out bool isLockedForReadOnly)
        {
            // Cleared first so the out flag reads false on every exception path.
            isLockedForReadOnly = false;
            try
            {
                // Unlike the other wrappers, the token is wrapped in a request message and both
                // answers come back in one response object.
                IsModelLockedByAdminMessage request = new IsModelLockedByAdminMessage();
                request.sessionToken = sessionToken;

                Retry.delIsModelLockedByAdminResponseMessageT<IsModelLockedByAdminMessage> dele = new Retry.delIsModelLockedByAdminResponseMessageT<IsModelLockedByAdminMessage>(DataStorageDataClientImplementation.IsModelLockedByAdmin);
                IsModelLockedByAdminResponseMessage response = Retry.RetIsModelLockedByAdminResponseMessageOneParamI<IsModelLockedByAdminMessage>(dele, request);

                // Both flags are read from the response only after the retried call succeeded.
                isLockedForReadOnly = response.bLockedForReadOnly;
                return response.bModelLockedByAdmin;
            }
            catch (Exception e)
            {
                // Only the admin lock database condition gets its own handler here; everything
                // else goes through the shared router.
                if ( DataStorageExceptionHandlerUtility.IsAdminLockDBException(e) )
                {
                    DataStorageExceptionHandlerUtility.HandleAdminLockDBException( e );
                }
                else
                {
                    DataStorageDataClient.handleException(e);
                }
            }

            return false;
        }

        public static bool IsServiceAlive( ServiceSessionToken sessionToken )
        {
            // Stays false unless the retried call completes and returns true.
            bool isAlive = false;
            try
            {
                Retry.delBoolSi<ServiceSessionToken> dele = new Retry.delBoolSi<ServiceSessionToken>( DataStorageDataClientImplementation.IsServiceAlive );
                isAlive = Retry.RetBoolOneParamI<ServiceSessionToken>(dele, sessionToken);
            }
            // Handle NET_... time out error code (500).  
            catch (System.TimeoutException)
            {
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
            }
            catch (Exception e)
            {
                handleException(e);
            }

            return isAlive;
        }
        
        /// <summary>
        /// Unlike the other localServer overloads, this one has no null-or-empty fallback; the name
        /// is always passed straight to the implementation.
        /// </summary>
        public static bool IsServiceAlive( ServiceSessionToken sessionToken, string localServerName )
        {
            bool isAlive = false;
            try
            {
                Retry.delBoolSTii<ServiceSessionToken, string> dele = new Retry.delBoolSTii<ServiceSessionToken, string>( DataStorageDataClientImplementation.IsServiceAlive );
                isAlive = Retry.RetBoolTwoDiffParamII<ServiceSessionToken,string>(dele, sessionToken, localServerName);
            }
            // Handle NET_... time out error code (500).  
            catch (System.TimeoutException)
            {
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
            }
            catch (Exception e)
            {
                handleException(e);
            }

            return isAlive;
        }
        
        /// <summary>
        /// Calls the implementation directly with no Retry and no exception handling, so any
        /// exception reaches the caller.
        /// </summary>
        public static void CloseProxy()
        {
            DataStorageDataClientImplementation.CloseProxy();
        }
    
        public static Int32 GetMaxModelPathLength(ServiceSessionToken sessionToken)
        {
            // Fallback length of 0, returned only when handleException absorbs the failure.
            Int32 iLen = 0;
            try
            {
                Retry.delIntT<ServiceSessionToken> dele = new Retry.delIntT<ServiceSessionToken>( DataStorageDataClientImplementation.GetMaxModelPathLength );
                return Retry.RetIntOneParamI<ServiceSessionToken>( dele, sessionToken );
            }
            catch (Exception e)
            {
                DataStorageDataClient.handleException(e);
            }

            return iLen;
        }

        /// <summary>
        /// Identify the model version and return
        /// </summary>
        /// <returns></returns>
        public static DataFormatVersion ModelDataFormatVersion( ServiceModelSessionToken sessionToken )
        {
            // VersionUntagged is the fallback when the retried lookup fails and the handler
            // returns.
            DataFormatVersion ver = DataFormatVersion.VersionUntagged;
            try
            {
                Retry.delDataFormatVersionSi<ServiceModelSessionToken> dele = new Retry.delDataFormatVersionSi<ServiceModelSessionToken>( DataStorageDataClientImplementation.ModelDataFormatVersion );
                return Retry.RetDataFormatVersionOneDiffParamI<ServiceModelSessionToken>( dele, sessionToken );
            }
            catch (Exception e)
            {
                handleException(e);
            }
            return ver;
        }

        /// <summary>
        /// Identify the model version and return
        /// This    is a separate method that directly calls into private client implementation. 
        /// This is because this call requires the client to open a private proxy to the server
        /// </summary>
        /// <returns></returns>
        public static DataFormatVersion ModelDataFormatVersion( ServiceModelSessionToken sessionToken, string localServer )
        {
            DataFormatVersion ver = DataFormatVersion.VersionUntagged;
            // Null or empty server name takes the overload without a server; its result is kept in
            // ver and returned at the end instead of returning directly.
            if ( string.IsNullOrEmpty( localServer ) )
            {
                ver = DataStorageDataClient.ModelDataFormatVersion(sessionToken);
            }
            else
            {
                try
                {
                    Retry.delDataFormatVersionSTii<ServiceModelSessionToken, string> dele = new Retry.delDataFormatVersionSTii<ServiceModelSessionToken, string>( DataStorageDataClientImplementation.ModelDataFormatVersion );
                    // The server name travels as the second delegate argument so the
                    // implementation can reach the given local server.
                    return Retry.RetDataFormatVersionTwoDiffParamII<ServiceModelSessionToken,string>( dele , sessionToken, localServer );
                }
                catch (Exception e)
                {
                    handleException(e);               
                }
            }

            return ver;
        }

    }  // end class DataStorageDataClient


    namespace Exceptions
    {
        /// <summary>
        /// Exception whose ExType records which kind of lock database failure occurred. Only the
        /// constructor taking an ExceptionType sets it; the other constructors leave it at the enum
        /// default, Unknown. The serialization constructor restores only the base Exception state
        /// and does not read ExType.
        /// </summary>
        public class ServerModelLockDBException : System.Exception
        {
            // Exception types
            public enum ExceptionType
            {
                /// <summary>
                /// Zero is the enum default, so an instance built without an explicit kind reports
                /// Unknown.
                /// </summary>
                Unknown     = 0,
                Missing     = 1,
                Corrupted   = 2,
                Contention  = 3
            }

            // Want to know what the error is
            public ExceptionType ExType { get; set; }

            /// <summary>
            /// Message goes to the base Exception; eType is stored so handlers can tell missing,
            /// corrupted and contention failures apart.
            /// </summary>
            public ServerModelLockDBException( string errMsg, ExceptionType eType )
                : base(errMsg)
            {
                ExType = eType;
            }

            public ServerModelLockDBException()
                : base()
            {
            }

            public ServerModelLockDBException( string message )
                : base(message)
            {
            }

            public ServerModelLockDBException( string message, Exception innerException )
                : base(message, innerException)
            {
            }

            protected ServerModelLockDBException( SerializationInfo info, StreamingContext context )
                : base(info, context)
            {
            }

        }
    }

}  // end namespace
