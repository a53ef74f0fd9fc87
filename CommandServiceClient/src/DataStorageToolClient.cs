using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using DataStorage.Data;
using DataStorageDataContract;
using DataStorageUtility;

namespace CommandServiceClient
{
    /// <summary>
    /// Wrapper class for client call of DataStorageData WCF service
    /// Each call to this service should be wrapped with try-catch statement and
    /// handled in a "just right" fasion. so that the main client is always expected to proceed
    /// </summary>
    public static class DataStorageToolClient
    {
        /// <summary>
        /// Dealing in redundant transmissions
        /// </summary>
        private static Retry Retry{
	        // The retry object is created lazily on first use with a GeneralRetryAlgo of 1, and
	        // the setter can replace it; this class's own calls never go through it.
	        get{
                    if (m_retryObj == null)
                    {
                        m_retryObj = new Retry (new GeneralRetryAlgo (1));
                    }
                    return m_retryObj;
                }
	        set{				    
                    m_retryObj = value;
                }
        }

        /// <summary>
        /// To be used by the RevitSvrModelSaver plugin in conjunction with Revit 2012's CENTRAL_SAVE journaling mechanism.
        /// When the journaling mechanism is utilized in a regular context (i.e. not server tool) we may always assume that there is a valid central server
        /// declared and that the client local server is the same server. Unfortunately this is not true for the server tool command where users declare
        /// a central server and any local server on the network. These values may be incorrectly configured or they may be inaccessible w.r.t. the client
        /// (argument by refernce).  In such cases we must attempt to acquire the central server name and the client local server.
        /// </summary>
        /// <param name="strLocalServerName">The client local server, if the central server cannot be obtained for any reason</param>
        private static void GetRevitCentralServerName(ref string strLocalServerName)
        {
            // A caller that passes null or empty falls back to the machine-level environment
            // variable; a null result from that lookup is left as null.
            if (string.IsNullOrEmpty(strLocalServerName))
            {
                strLocalServerName = System.Environment.GetEnvironmentVariable("REVIT2012CENTRALSERVER",
                    EnvironmentVariableTarget.Machine);
            }

            if (null != strLocalServerName)
            {
                // "None" is matched without regard to culture, and the localized resource text is
                // matched in the current culture, so both the English and the translated spellings
                // mean no server.
                if (strLocalServerName.Equals("None", StringComparison.InvariantCultureIgnoreCase) ||
                    strLocalServerName.Equals(CommandServiceClient.Properties.Resources.STR_NONE, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Turning "None" into an empty string makes the caller's IsNullOrEmpty checks
                    // treat it as "no server declared".
                    strLocalServerName = string.Empty;
                }
            }
        }

        /// <summary>
        /// Locks the central model data
        /// </summary>
        /// <param name="strCentralModelPath"></param>
        /// <param name="strUserName"></param>
        /// <param name="strLocalServerName"></param>
        /// <returns></returns>
        private static LockStatus LockData(string strCentralModelPath, string strUserName, string strLocalServerName)
        {
            //default return value - failed
            LockStatus retVal = LockStatus.NotSet;

            //number of tries to get model lock
            int numTries = 5;
            //the try we are currently attempting
            int currentTry = 0;

            //7th bit - IgnoreLink
            //1st bit - Reacquire
            uint nBitWiseFlags = 129;

            //get member variables needed for model lock call
            ServiceModelSessionToken lockSessToken = new ServiceModelSessionToken(strCentralModelPath, strUserName, System.Environment.MachineName, Guid.NewGuid().ToString());

            // This loop makes at most 5 attempts, 10 seconds apart, so a model that stays busy
            // waits about 40 seconds before LockData gives up.
            do
            {
                // No sleep happens before the first attempt; each later attempt waits 10 seconds
                // first.
                if (currentTry > 0)
                    System.Threading.Thread.Sleep(10000);
                try
                {
                    retVal = DataStorageDataClient.LockData(lockSessToken, nBitWiseFlags, strLocalServerName);
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage(lockSessToken.ToString());
                    DataStorageClientUtils.LogMessage(e.Message);
                    // An exception is swallowed and retried only while the last known status is
                    // Busy and attempts remain. An exception on the very first call still sees
                    // NotSet, so it always rethrows.
                    if (currentTry == (numTries - 1) ||  retVal != LockStatus.Busy)
                    {
                        DataStorageClientUtils.LogMessage("Failed to lock data for: " + strCentralModelPath + " using user name: " + strUserName + " and local server: " + strLocalServerName);
                        throw;
                    }
                }

                // Any result other than Busy, including failures, ends the retries at once; only
                // Busy is worth waiting out.
                if (retVal != LockStatus.Busy)
                    break;
            } while (++currentTry < numTries);

            // Both Success and LockedLocal count as holding the lock. Any other status is logged
            // here and returned without an exception, so the caller has to check the value.
            if (retVal != LockStatus.Success && retVal != LockStatus.LockedLocal)
            {
                DataStorageClientUtils.LogMessage("Failed to lock data for: " + strCentralModelPath + " using user name: " + strUserName + " and local server: " + strLocalServerName);                
            }
            
            return retVal;
        }

        /// <summary>
        /// Unlocks the central model data
        /// </summary>
        /// <param name="strCentralModelPath"></param>
        /// <param name="strUserName"></param>
        /// <param name="strLocalServerName"></param>
        /// <returns></returns>
        private static LockStatus UnlockData(string strCentralModelPath, string strUserName, string strLocalServerName)
        {
            // Unlocking starts from NotSet, so if every attempt throws, the method returns NotSet
            // and logs a failure instead of throwing.
            LockStatus retVal = LockStatus.NotSet;

            //number of tries to get model lock
            int numTries = 5;
            //the try we are currently attempting
            int currentTry = 0;

            // Every lock and unlock call builds a fresh token with a new GUID; the unlock token is
            // not the same instance as the one used to lock.
            ServiceModelSessionToken lockSessToken = new ServiceModelSessionToken(strCentralModelPath, strUserName, Environment.MachineName, Guid.NewGuid().ToString());

            do
            {
                if (currentTry > 0)
                    System.Threading.Thread.Sleep(10000);
                try
                {
                    // Exceptions here are logged and the call is retried up to 5 times, 10 seconds
                    // apart; unlock never throws to its caller.
                    retVal = DataStorageDataClient.UnlockData(lockSessToken, strLocalServerName);
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage(lockSessToken.ToString());
                    DataStorageClientUtils.LogMessage(e.Message);
                }

                // Only Unlocked stops the retries; any other returned status is retried like an
                // exception.
                if (retVal == LockStatus.Unlocked)
                    break;
            } while (++currentTry < numTries);

            if (retVal != LockStatus.Unlocked)
            {
                DataStorageClientUtils.LogMessage("Failed to unlock data for: " + strCentralModelPath + " using user name: " + strUserName + " and local server: " + strLocalServerName);
            }

            return retVal;
        }

        static Retry m_retryObj = null;
        static string backupFolderSuffix = "_backup";

        /// <summary>
        /// Creates a local bundled RVT file for the specified central model. 
        /// An attempt to determine the currently set central server will be made
        /// and reported in a passed-by-reference variable.
        /// </summary>
        /// <param name="strCentralModelPath">The unique path to a Revit Server Central Model retrieved via the Revit API.</param>
        /// <param name="strDestinationPath">Where the bundled file will be downloaded.</param>
        /// <param name="strLocalServerName">Client local server value. May or may not be set properly.</param>
        /// <param name="strUserName">Who is requesting the bundled file creation? Required for Revit Server to allow the client access to the Central Model.</param>
        /// <param name="bCreateLocal">Do we generate a Central Server token?</param>
        /// <param name="bOverwrite">Do we overwrite an existing file, if it exists?</param>
        /// <returns>Did we succeed in creating the file?</returns>
        public static bool CreateRvtFileFromCentralModel(string strCentralModelPath, string strDestinationPath, ref string strLocalServerName, string strUserName, bool bCreateLocal, bool bOverwrite)
        {
            //default retVal is set to false()
            bool retVal = false;

            //while we are downloading files, nobody else should be writing on same destination folder and central
            Mutex modelLock = null;

            //create the backup folder name
            string backupFolderPath = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(strDestinationPath))
                {
                    // With a destination of C:\Out\MyFile.rvt, backupFolderPath becomes
                    // C:\Out\MyFile_backup.
                    string backupFolderName = Path.GetFileNameWithoutExtension(strDestinationPath) + backupFolderSuffix; // do not localization

                    //path to  ../PathTo/MyFile_backup
                    backupFolderPath = Path.Combine(Path.GetDirectoryName(strDestinationPath), backupFolderName);
                }

                //bail if the destination file exists and we were not asked to overwrite it
                if (false == bOverwrite && true == System.IO.File.Exists(strDestinationPath))
                {
                    // The existence check runs before the name lookup and the locks, so a refused
                    // overwrite takes no mutex or server lock.
                    string strMsg = string.Format("Destination path: {0} already exists. Will not attempt to create the bundled file",
                        strDestinationPath);
                    DataStorageClientUtils.LogMessage(strMsg);
                    throw new CommandServiceClient.Exceptions.DestinationPathExistsException(strMsg);
                }

                //try to resolve a missing or null Revit journal value. Should mean
                //we are running in an External Command context rather than a journal context
                GetRevitCentralServerName(ref strLocalServerName);

                // The user name is checked only after the server name lookup, but before any mutex
                // or lock is taken.
                if (string.IsNullOrEmpty(strUserName))
                {
                    DataStorageClientUtils.LogMessage("UserName is Null or Empty");
                    throw new ArgumentNullException("strUserName");
                }

                // ==============   Create Mutex =====================
                string strMdlPath = strCentralModelPath.Replace('\\', ':');
                // The mutex name joins user, model path and server, so only the same user
                // downloading the same model through the same server is serialized. Backslashes
                // become ':' because a backslash in a mutex name has its own meaning to Windows.
                // An example name is "bob_srv:proj:a.rvt_LOCAL1".
                string strMutexName = strUserName + "_" + strMdlPath + "_";
                if (!string.IsNullOrEmpty(strLocalServerName))
                    strMutexName = strMutexName + strLocalServerName;
                else
                    strMutexName = strMutexName + ServerInfo.currentLocalServer();

                // WaitOne waits with no timeout, so a holder that never releases blocks this call
                // for good.
                System.Threading.Mutex pDownLoadModelLock = DataStorageUtils.getMutexWithGivenName(strMutexName);
                if (null == pDownLoadModelLock)
                {
                    throw new Exception(string.Format("ERROR: Was unable to get mutex with name \"{0}\"", strMutexName));
                }
                else
                {
                    // wait for other to finish
                    modelLock = pDownLoadModelLock;
                    // modelLock is set before WaitOne so the outer finally can still reach the
                    // mutex if something goes wrong after this point.
                    pDownLoadModelLock.WaitOne();
                    DataStorageClientUtils.LogMessage("Successfully acquired mutex: " + strMutexName + " . Moving on....");
                }
                //// ================= Create Mutex Done  ======================

                //===============================================================
                //this block attempting to get the lock to prevent others from 
                //updating central while we are reading it, and then downloading/reading it
                LockStatus dataLockStatus = LockData(strCentralModelPath, strUserName, strLocalServerName);
                if (dataLockStatus == LockStatus.Success || dataLockStatus == LockStatus.LockedLocal)
                {
                    //If we got the lock, then we are the only ones with this central model's read permission lock.
                    //We need to bracket the downloading code in a try-finally so we can be sure to release the 
                    //lock when done

                    //we have a componentized name because we expect to create n-instances of this temp directory
                    string modelDownloadDirNameSansUUID = "RevitServerTool_ModelDataFileDownload_";

                    // The "N" format gives 32 hex digits with no dashes, so each call gets its own
                    // temp folder under the shared prefix, which the cleanup below searches for.
                    string modelDownloadDirName = string.Format("{0}{1}", modelDownloadDirNameSansUUID, Guid.NewGuid().ToString("N"));

                    string modelDatafolderPath = Path.Combine(Path.GetTempPath(), modelDownloadDirName);

                    // Order matters here: the server lock and the mutex are released as soon as
                    // the download ends, before the slower file assembly. Temp folders are cleaned
                    // in the outer finally whatever the result.
                    try
                    {
                        try
                        {
                            try
                            {
                                //the real work, moving bits here from central
                                retVal = DataStorageToolClient.ModelFileDownloader.downloadFiles(strCentralModelPath, modelDatafolderPath, strLocalServerName, strUserName);
                            }
                            catch (Exception e)
                            {
                                DataStorageClientUtils.LogMessage("Failed to download data files for: " + strCentralModelPath + " to: " + modelDatafolderPath + " from server: " + strLocalServerName + " using username: " + strUserName);
                                DataStorageClientUtils.LogMessage(e.Message);
                                throw;
                            }
                        }
                        finally
                        {
                            //no matter what happens in the download, simple release the lock
                            UnlockData(strCentralModelPath, strUserName, strLocalServerName);
                            // modelLock is nulled right after release so the outer finally does
                            // not release the mutex a second time.
                            modelLock.ReleaseMutex();
                            modelLock = null;
                        }

                        //without data to read, we cannot proceed further to build a file
                        if (retVal)
                        {
                            try
                            {
                                //before composing the bundled model file, a final session token is requried
                                //to request the Data Storage file format version
                                ServiceModelSessionToken sessToken = new ServiceModelSessionToken(strCentralModelPath, strUserName, Environment.MachineName, Guid.NewGuid().ToString());

                                // The format version is asked for only after the server lock is
                                // released; it uses a new token and is not covered by the lock.
                                DataFormatVersion formatType = DataStorageDataClient.ModelDataFormatVersion(sessToken, strLocalServerName);
                                retVal = DataStorageUtils.generateRvtFileFromModelDataFolder(modelDatafolderPath, formatType, strDestinationPath, bOverwrite);

                                //Note that we cannot promise to create the RVT file everytime.
                                //In those cases, at the least, data storage dirs must be cleaned up
                                if (retVal)
                                {
                                    // The backup folder next to the destination is deleted only
                                    // when the bundled file was created; on failure it stays.
                                    if (System.IO.Directory.Exists(backupFolderPath))
                                    {
                                        DataStorageUtils.dumpFolder(backupFolderPath, false);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                DataStorageClientUtils.LogMessage("Failed to create the bundled file: " + strDestinationPath + " using file downloaded at: " + modelDatafolderPath + " with overwrite set to: " + bOverwrite.ToString());
                                DataStorageClientUtils.LogMessage(e.Message);
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        //the downloaded model data folder is no longer needed
                        DataStorageClientUtils.dumpFolder(modelDatafolderPath, false);

                        //cleanup any older stuff in temp folder because of old model data folders
                        //directories older than 1 week will get deleted
                        string searchPatt = string.Format("{0}*", modelDownloadDirNameSansUUID);
                        // This sweep runs on every call and removes prefixed temp folders last
                        // written more than 7 days ago. The cast truncates, so a folder 7.9 days
                        // old still stays.
                        string[] dirsInTemp = System.IO.Directory.GetDirectories(Path.GetTempPath(), searchPatt, System.IO.SearchOption.TopDirectoryOnly);
                        foreach (string oldDir in dirsInTemp)
                        {
                            if ((int)(DateTime.Now - System.IO.Directory.GetLastWriteTime(oldDir)).TotalDays > 7)
                            {
                                DataStorageClientUtils.dumpFolder(oldDir, false);
                            }
                        }
                    }
                }
                else
                {

                    // A lock status other than Success or LockedLocal, such as Busy after all
                    // retries, becomes a ServerModelLockBusyException.
                    string strMessage = "Unable to acquire a lock for the model " + strCentralModelPath + ". Will not attempt to create the bundled file";
                    DataStorageClientUtils.LogMessage(strMessage);                    
                    throw new CommandServiceClient.Exceptions.ServerModelLockBusyException(strMessage);
                }
            }
            finally
            {
                //release the mutex no matter what
                if (null != modelLock)
                {
                    try
                    {
                        // Release throws ApplicationException when this thread does not own the
                        // mutex, for example if it fails before WaitOne returns; that case is
                        // ignored here.
                        modelLock.ReleaseMutex();
                    }
                    catch (System.ApplicationException)
                    {
                        //sometimes this thread does not hold this mutex because an error 
                        //occurred previously when the lock was acquired. we don't care about 
                        //actually releasing the mutex, all we're interested in is releasing
                        //any ref count being put on the mutex object because we do not 
                        //release the mutex
                    }
                }

                //sometimes the condition of "if (null == localServerName)" may result in a 
                //true condition. This code attempts to make one last determination of the local server because
                //the actual C# API depends on it
                GetRevitCentralServerName(ref strLocalServerName);
                // This runs even when the work above threw. If no server can be found,
                // ServerNotSpecifiedException is thrown from the finally block and replaces any
                // exception already in flight.
                if (string.IsNullOrEmpty(strLocalServerName))
                {
                    //try to derive from MachineName
                    string currMachineServer = ServerInfo.currentLocalServer();

                    if (string.IsNullOrEmpty(currMachineServer))
                    {
                        string strMessage = "No Revit server could be found.";
                        DataStorageClientUtils.LogMessage(strMessage); 
                        throw new CommandServiceClient.Exceptions.ServerNotSpecifiedException(strMessage);
                    }
                    else
                    {
                        // Setting the ref parameter hands the server name that was used back to
                        // the caller.
                        strLocalServerName = currMachineServer;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Creates a local bundled RVT file for the specified central model. 
        /// The client local server value will always be used. We will
        /// never try to use a comment from the client's Revit.Ini file.
        /// In addition, no local copy of the central model token will
        /// be created.
        /// </summary>
        /// <param name="strCentralModelPath">The unique path to a Revit Server Central Model retrieved via the Revit API.</param>
        /// <param name="strDestinationPath">Where the bundled file will be downloaded.</param>
        /// <param name="strUserName">Who is requesting the bundled file creation? Required for Revit Server to allow the client access to the Central Model.</param>
        /// <returns></returns>
        public static bool CreateRvtFileFromCentralModel(string strCentralModelPath, string strDestinationPath, string strUserName)
        {
            // An empty local server forces the environment-variable lookup and then the machine's
            // current local server. Overwrite is off, so an existing destination throws.
            string strLocalServer = string.Empty;
            bool bCreateLocal = false;
            bool bOverwrite = false;

            return CreateRvtFileFromCentralModel(strCentralModelPath, strDestinationPath,
                ref strLocalServer, strUserName, bCreateLocal, bOverwrite);
        }

        /// <summary>
        /// Conatins parallelized file download functionality
        /// </summary>
        [Serializable]
        static class ModelFileDownloader
        {
            /// <summary>
            /// Pending is 0, so a thread whose worker has not finished reads as Pending.
            /// </summary>
            enum DownloadResult : int { Pending = 0, Success = 1, Failure = 2 };

            [Serializable]
            class DownloadThread
            {
                private int Id { get; set; }
                private string TargetFile { get; set; }
                public DownloadResult Result { get; private set; }
                public string SourceFile { get; private set; }
                public string ThreadName { get; private set; }
                public Thread Worker { get; private set; }

                public DownloadThread(int id, string sourceFile, string targetFile)
                {
                    this.Id = id;
                    this.SourceFile = sourceFile;
                    this.TargetFile = targetFile;
                    this.Result = DownloadResult.Pending;
                    this.ThreadName = "RevitSrvToolDownloader_" + Id.ToString();
                    // The worker thread is created here but not started; doMultiThreadedDownload
                    // starts it.
                    this.Worker = new Thread(this.doDownload);
                    this.Worker.Name = this.ThreadName;
                }

                private void doDownload()
                {
                    try
                    {
                        // The worker's own outcome is stored in Result, and all failures are
                        // caught, so the exception never leaves the worker thread. The poller
                        // finds out about failures only through Result.
                        this.Result = (DataStorageDataClient.DownloadFileWithPrivateProxy(token(), this.SourceFile, this.TargetFile, MODEL_SERVER)
                            ? DownloadResult.Success : DownloadResult.Failure);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e);
                        DataStorageClientUtils.LogMessage("Thread \"" + this.ThreadName + "\" terminating due to error.");
                        this.Result = DownloadResult.Failure;
                    }
                }
            }

            private static ArrayList DownloadThreads;
            private static ArrayList FilesToDownload;

            private static int MaxAttemptsAllowed { get { return 5; } }
            /// <summary>
            /// With MaxThreadsAllowed set to 1, each batch holds one file, so files are downloaded
            /// one after another.
            /// </summary>
            private static int MaxThreadsAllowed { get { return 1; } }
            private static TimeSpan WaitBetweenAttempts { get { return TimeSpan.FromSeconds(10); } }

            /// <summary>
            /// These statics hold the state of a single download; downloadFiles is synchronized, so
            /// concurrent calls in one process take turns and do not overwrite each other's values.
            /// </summary>
            private static string MODEL_SERVER { get; set; }
            private static string MODEL_PATH { get; set; }
            private static string TARGET_DIR { get; set; }
            private static string USER { get; set; }

            /// <summary>
            /// Download the files associated with a centrally stored Revit model.
            /// </summary>
            /// <param name="modelPath">The centrally stored model.</param>
            /// <param name="targetDir">Where the model's files should be stored.</param>
            /// <param name="localServer">The local Revit Server serving model_path.</param>
            /// <param name="user">The user code to use in the central access service call.</param>
            /// <returns>True on success.</returns>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public static bool downloadFiles(string modelPath, string targetDir, string localServer, string user)
            {
                try
                {
                    MODEL_PATH = modelPath;
                    TARGET_DIR = targetDir;
                    MODEL_SERVER = localServer;
                    USER = user;

                    // getFileList replaces FilesToDownload, so the batches below always work on
                    // this model's list.
                    getFileList();

                    int totalFiles = FilesToDownload.Count;
                    if (totalFiles > 0)
                    {
                        int startIndex = 0;
                        int fileCount = 0;
                        do
                        {
                            // Batches are sliced in steps of MaxThreadsAllowed. For example, with
                            // 5 files and 2 threads the batches are [0,2), [2,4) and [4,5).
                            if ((startIndex + MaxThreadsAllowed) < totalFiles)
                            {
                                fileCount = MaxThreadsAllowed;
                            }
                            else
                            {
                                fileCount = (totalFiles - startIndex);
                            }
                            IEnumerator filesToDownloadEnumerator = FilesToDownload.GetEnumerator(startIndex, fileCount);
                            ModelFileDownloader.buildThreads(ref filesToDownloadEnumerator);
                            ModelFileDownloader.doMultiThreadedDownload();
                            startIndex = startIndex + fileCount;
                        } while (startIndex < totalFiles);
                    }
                }
                catch (Exception)
                {
                    DataStorageClientUtils.LogMessage("Failed to download one or more data file(s) for model \"" + MODEL_PATH + "\".");
                    throw;
                }

                // The method returns true on every path that does not throw; failures show up only
                // as exceptions.
                return true;
            }

            /// <summary>
            /// Get the file names located in the data storage directory for the model.
            /// Failure to get a list of files in a central data storage directory constitutes fatal error.
            /// </summary>
            private static void getFileList()
            {
                bool terminateAttempts = false;
                int attempts = 1;
                FilesToDownload = new ArrayList();
                string message = "Failed to get data file list for model \"" + MODEL_PATH + "\"";
                ValidationStatus vStatus = default(ValidationStatus);
                // The loop ends only on ValidationSuccess. Locked data retries through checkTries,
                // and every other status throws ServerDataException.
                while (vStatus != ValidationStatus.ValidationSuccess)
                {
                    terminateAttempts = false;
                    vStatus = DataStorageDataClient.GetListOfModelDataFilesWithoutLocking_2012(token(), out FilesToDownload, MODEL_SERVER);

                    switch (vStatus)
                    {
                        #region model locked in one way or another
                        case ValidationStatus.DataLocked:
                            DataStorageClientUtils.LogMessage("Attempt #" + attempts.ToString() + ": Tried to get list of files, but model \"" + MODEL_PATH + "\" was in use.");
                            checkTries(ref attempts, message);
                            break;
                        #endregion
                        #region model error conditions
                        case ValidationStatus.FilesMissing:
                            message += "; model does not exist.";
                            terminateAttempts = true;
                            break;
                        case ValidationStatus.DataCorrupt:
                            message += "; model is corrupt.";
                            terminateAttempts = true;
                            break;
                        #endregion
                        #region all is well
                        case ValidationStatus.ValidationSuccess:
                            break;
                        #endregion
                        #region unknown
                        default:
                            message += "; reason is unknown.";
                            terminateAttempts = true;
                            break;
                        #endregion
                    }
                    if (terminateAttempts)
                    {
                        DataStorageClientUtils.LogMessage(message);
                        throw new CommandServiceClient.Exceptions.ServerDataException(message);
                    }
                }
            }

            /// <summary>
            /// Determine if the number of access attempts has been reached. If so, fatal error.
            /// Sleep some amount of time regardless.
            /// </summary>
            /// <param name="attempt">The attempt variable (passed by reference so caller can iterate or can modify the counter).</param>
            /// <param name="message">Error message to be logged on excession of maximum attempts.</param>
            private static void checkTries(ref int attempt, string message)
            {
                // The counter is checked before it is increased. Attempts starts at 1, so
                // DataLocked is retried on attempts 1 to 5 with 10 seconds after each, and the
                // sixth DataLocked throws.
                if (attempt++ > MaxAttemptsAllowed)
                {
                    message += "; reached maximum allowed attempts (" + MaxAttemptsAllowed + ").";
                    DataStorageClientUtils.LogMessage(message);
                    throw new CommandServiceClient.Exceptions.ServerDataException(message);
                }
                System.Threading.Thread.Sleep((int)WaitBetweenAttempts.TotalMilliseconds);
            }

            /// <summary>
            /// Create MaxThreadAllowed threads to download files from central.
            /// </summary>
            public static void buildThreads(ref IEnumerator filesToDownloadEnumerator)
            {
                //It is assumed that all files to download will be in the _Backup folder.
                DownloadThreads = new ArrayList();
                int id = 1;
                string fileNameInBackUp = string.Empty;
                while (filesToDownloadEnumerator.MoveNext())
                {
                    fileNameInBackUp = filesToDownloadEnumerator.Current as string;
                    // The source path assumes files live in the model's "<name>_backup" folder
                    // next to MODEL_PATH, even when a list entry holds a relative path.
                    string source = Path.Combine
                        (Path.Combine(Path.GetDirectoryName(MODEL_PATH), Path.GetFileNameWithoutExtension(MODEL_PATH) + backupFolderSuffix), fileNameInBackUp);
                    // Only the file name is kept at the target, so two list entries with the same
                    // name in different subfolders would land on one file.
                    string target = Path.Combine(TARGET_DIR, Path.GetFileName(fileNameInBackUp));
                    ModelFileDownloader.DownloadThread dlt = new DownloadThread(id++, source, target);
                    DownloadThreads.Add(dlt);
                }
            }

            /// <summary>
            /// Utilizes a "Participant Pattern" to first start the DownloadThreads fully then monitor the termination status.
            /// In principle, DownloadThreads will finish independently but we do not want to lose the connection to WCF central
            /// to do further dowloads by premature termination of any thread. Once we see that each thread has completed and the state
            /// is "Success", then we may "Terminate" the heretofore thread or perform post-completion actions.
            /// </summary>
            public static void doMultiThreadedDownload()
            {
                // This loop polls Result without any sleep, so the calling thread stays busy until
                // every worker finishes or the first one fails.
                foreach (DownloadThread peer in DownloadThreads) { peer.Worker.Start(); }

                bool downloadFailure = false;
                int successCount = 0;
                // The loop stops as soon as any worker reports Failure, without waiting for the
                // rest; those are joined or aborted below.
                while (false == downloadFailure && successCount < DownloadThreads.Count)
                {
                    successCount = 0;
                    foreach (DownloadThread peer in DownloadThreads)
                    {
                        switch (peer.Result)
                        {
                            case DownloadResult.Success:
                                successCount++;
                                break;
                            case DownloadResult.Failure:
                                DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" failed to download file \"{1}\".", peer.ThreadName, peer.SourceFile));
                                downloadFailure = true;
                                break;
                            case DownloadResult.Pending:
                            default:
                                //waiting for this.result to become either Success or Failure
                                break;
                        }
                    }
                }
                
                //We are done with the threads
                foreach (DownloadThread peer in DownloadThreads)
                {
                    // Each worker gets 10 seconds to end before Thread.Abort is called. The catch
                    // covers the case where the abort exception is raised on this thread.
                    if (!peer.Worker.Join(10000))
                    {
                        try
                        {
                            peer.Worker.Abort();
                        }
                        catch (ThreadAbortException)
                        {
                            DataStorageClientUtils.LogMessage("Aborting thread \"" + peer.ThreadName + "\".");
                        }
                    }
                }

                if (downloadFailure)
                {
                    string message = "Download thread failed.";
                    DataStorageClientUtils.LogMessage(message);
                    throw new CommandServiceClient.Exceptions.ServerDataException(message);
                }
            }
            /// <summary>
            /// Each call gives a new token with a new GUID, so every service call has its own
            /// session identity.
            /// </summary>
            private static ServiceModelSessionToken token()
            {
                return new ServiceModelSessionToken(MODEL_PATH, USER, System.Environment.MachineName, Guid.NewGuid().ToString());
            }
        }
    }
}
