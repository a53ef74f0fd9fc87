// Stand-in for the data storage servers: the services. A local server that is its own central
// server also answers the central data service; the work is done on the storage folder through
// DataStorageUtility's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

using DataStorage.Data;
using DataStorage.Data.ServiceContracts;
using DataStorage.Local.ServiceContracts;
using DataStorage.Locks;
using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Settings;

namespace DataStorageServer
{
    public class StandInService : ILocalService, IDataService
    {
        private const string sBackupFolderSuffix = "_backup";

        private readonly string mServerName;
        private readonly string mCentralServerName;

        /// <summary>
        /// Holder of the data lock of each model, by model path.
        /// </summary>
        private readonly Dictionary<string, string> mDataLocks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <param name="serverName">This server's own name, e.g. "127.0.0.1:18808".</param>
        /// <param name="centralServerName">Its central server; its own name when null or empty.</param>
        public StandInService(string serverName, string centralServerName)
        {
            mServerName = serverName;
            mCentralServerName = string.IsNullOrEmpty(centralServerName) ? serverName : centralServerName;
        }

        #region ILocalService

        public bool IsCentralServer()
        {
            return string.Equals(mServerName, mCentralServerName, StringComparison.OrdinalIgnoreCase);
        }

        public string GetCentralServerName()
        {
            return mCentralServerName;
        }

        public bool IsServiceAlive()
        {
            return true;
        }

        #endregion

        #region IDataService

        bool IDataService.IsServiceAlive(ServiceSessionToken sessionToken)
        {
            return true;
        }

        public bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            return File.Exists(IdentificationFilePath(sessionToken.ModelPath));
        }

        public bool FolderExists(ServiceSessionToken sessionToken, string strFolderPath)
        {
            return DataStorageUtils.folderExists(sessionToken, strFolderPath);
        }

        /// <summary>
        /// A model path is valid when it names an .rvt folder inside the storage root.
        /// </summary>
        public bool IsValidServerModelPath(ServiceModelSessionToken sessionToken)
        {
            string root = Path.GetFullPath(new DataStorageServiceSettings().DefaultStoragePath) + Path.DirectorySeparatorChar;
            string model = Path.GetFullPath(DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath));
            return model.StartsWith(root, StringComparison.Ordinal) && Path.GetExtension(model) == ".rvt";
        }

        /// <summary>
        /// The longest model path that still fits a 260-character path under the storage root.
        /// </summary>
        public int GetMaxModelPathLength(ServiceSessionToken sessionToken)
        {
            return 260 - Path.GetFullPath(new DataStorageServiceSettings().DefaultStoragePath).Length - 1;
        }

        /// <summary>
        /// The latest stream files of the model's data folder, by name; DataLocked while another
        /// user holds the model's data lock.
        /// </summary>
        public ValidationStatus GetListOfModelDataFilesWithoutLocking_2012(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles)
        {
            RequireModel(sessionToken.ModelPath);
            modelDataFiles = null;
            if (LockHolder(sessionToken.ModelPath, sessionToken.UserName) != null)
                return ValidationStatus.DataLocked;

            IDictionary<string, string> nonElementStreams = new Dictionary<string, string>();
            IDictionary<int, string> elementStreams = new Dictionary<int, string>();
            ModelDataVersionManager versionManager = new ModelDataVersionManager(DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath));
            try
            {
                versionManager.GetLatestStreamFiles(ref nonElementStreams, ref elementStreams);
            }
            catch (FileNotFoundException)
            {
                return ValidationStatus.DataCorrupt;
            }

            modelDataFiles = new ArrayList();
            foreach (string file in nonElementStreams.Values)
                modelDataFiles.Add(Path.GetFileName(file));
            foreach (string file in elementStreams.Values)
                modelDataFiles.Add(Path.GetFileName(file));
            return ValidationStatus.ValidationSuccess;
        }

        /// <summary>
        /// Takes the model's data lock for the token's user; a lock the same user holds is taken
        /// again, one held by another user answers with the lock contention fault.
        /// </summary>
        public LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bLockData)
        {
            RequireModel(sessionToken.ModelPath);
            lock (mDataLocks)
            {
                string holder = LockHolder(sessionToken.ModelPath, sessionToken.UserName);
                if (holder != null)
                    throw new FaultException<DataLockContentionFault>(new DataLockContentionFault(), "Model data is locked by " + holder);
                mDataLocks[sessionToken.ModelPath] = sessionToken.UserName;
            }
            return LockStatus.Success;
        }

        public LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            RequireModel(sessionToken.ModelPath);
            lock (mDataLocks)
            {
                string holder = LockHolder(sessionToken.ModelPath, sessionToken.UserName);
                if (holder != null)
                    throw new FaultException<DataLockContentionFault>(new DataLockContentionFault(), "Model data is locked by " + holder);
                mDataLocks.Remove(sessionToken.ModelPath);
            }
            return LockStatus.Unlocked;
        }

        public bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            lock (mDataLocks)
                return mDataLocks.ContainsKey(sessionToken.ModelPath);
        }

        /// <summary>
        /// This stand-in takes no admin locks, so no model is ever locked by one.
        /// </summary>
        public IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminMessage request)
        {
            return new IsModelLockedByAdminResponseMessage();
        }

        public DataFormatVersion ModelDataFormatVersion_2012(ServiceModelSessionToken sessionToken)
        {
            RequireModel(sessionToken.ModelPath);
            return ModelIdentificationFile.DataFormatVersionFromModelStoragePath(DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath));
        }

        /// <summary>
        /// Sends a file of a model's data folder, asked for as "&lt;model&gt;_backup/&lt;file&gt;|&lt;token&gt;",
        /// and prints its name.
        /// </summary>
        public FileDownloadMessageStream DownloadFile(FileDownloadMessage request)
        {
            string source = request.SourceFile.Split('|')[0];
            string folder = Path.GetDirectoryName(source);
            if (!folder.EndsWith(sBackupFolderSuffix, StringComparison.OrdinalIgnoreCase))
                throw new FaultException("Not a model backup path: " + source);

            string modelPath = folder.Substring(0, folder.Length - sBackupFolderSuffix.Length) + ".rvt";
            RequireModel(modelPath);
            string file = Path.Combine(DataStorageUtils.getModelDataPathUsingModelPath(modelPath), Path.GetFileName(source));
            if (!File.Exists(file))
                throw new FaultException("No such model data file: " + source);

            Console.WriteLine("Download " + source);
            FileDownloadMessageStream reply = new FileDownloadMessageStream();
            reply.Stream = new MemoryStream(File.ReadAllBytes(file));
            return reply;
        }

        #endregion

        /// <summary>
        /// The user holding the model's data lock, when that is not the given user; else null.
        /// </summary>
        private string LockHolder(string modelPath, string userName)
        {
            lock (mDataLocks)
            {
                string holder;
                if (mDataLocks.TryGetValue(modelPath, out holder) && holder != userName)
                    return holder;
                return null;
            }
        }

        private static string IdentificationFilePath(string modelPath)
        {
            return DataStorageUtils.getModelIdentificationFilePathUsingModelStoragePath(DataStorageUtils.getModelStoragePathUsingModelPath(modelPath));
        }

        private static void RequireModel(string modelPath)
        {
            if (!File.Exists(IdentificationFilePath(modelPath)))
                throw new FaultException<DataStorageModelMissingFault>(new DataStorageModelMissingFault(), "No model at " + modelPath);
        }
    }
}
