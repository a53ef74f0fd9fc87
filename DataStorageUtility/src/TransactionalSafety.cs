using System;
using System.IO;

using DataStorage.Data;
using DataStorage.Permissions;
using DataStorageDataContract;

namespace DataStorageUtility {
    /// <summary>
    /// This utility class supports the temporary change in Beta release candiate in which the user uploads new version resources (models, 
    /// permissions and user history) into user-specific folders, and only transfers the resources into the transaction-specific folders
    /// at the end of user commit transactions.  This approach provides transactional safety.
    /// </summary>
    public static class TransactionalSafety {
        /// <summary>
        /// The CreateNewCentral service command does a  2PC (2-phase commit), because the new model resources are first inserted into the DataStorage 
        /// in a userName-specific folder, as with any other SaveNewModelVersion command, after which an additional file is created to indicate the fact 
        /// that this command happens to be a CreateNewCentral command, rather than just a SaveNewModelVersion command.  This file has a unique name,
        /// so that it enables us to distinguish this situation from others.
        /// </summary>
        /// <returns>a file name for a file that is to be created to indicate that we are performing CreateNewCentral 2-phase commit</returns>
        public static string CreateNewCentralFirstPassTokenName() {
            return ("CreateNewCentralFirstPass.txt");
        }

        /// <summary>
        /// This method compiles the absolute path of the directory in which we can find all the userName-specific folders for 
        /// the given model branch directory whose full path is specified in token using ModelPath and protocol.
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string UserModelDataPath(ServiceModelSessionToken token) {
            return (UserModelDataPath(DataStorageUtils.getModelStoragePathUsingModelPath(token.ModelPath), token.UserName));
        }

        /// <summary>
        /// This method compiles the absolute path of the userName-specific folder root for the model branch directory.
        /// </summary>
        /// <param name="strModelPath"></param>
        /// <param name="strUserName"></param>
        /// <returns></returns>
        public static string UserFolderPath(string strModelPath, string strUserName) {
            string usersFolderPath = Path.Combine(strModelPath, DataStorageUtils.usersRootFolderNameForTransactionalSafety());
            return (Path.Combine(usersFolderPath, strUserName));
        }

        /// <summary>
        /// This method compiles the absolute path for the userName-specific folder for the model branch directory.
        /// </summary>
        /// <param name="strModelPath"></param>
        /// <param name="strUserName"></param>
        /// <returns></returns>
        public static string UserModelDataPath(string strModelPath, string strUserName) {
            return (Path.Combine(UserFolderPath(strModelPath, strUserName), DataStorageUtils.modelDataFolderName()));
        }

        /// <summary>
        /// This method compiles the absolute path of the Permissions folder for a given User, associated with a given session
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string UserModelPermissionsPath(ServiceModelSessionToken token) {
            return (Path.Combine(UserFolderPath(DataStorageUtils.getModelStoragePathUsingModelPath(token.ModelPath), token.UserName), DataStorageUtils.modelPermissionsFolderName()));
        }

        /// <summary>
        /// This method compiles the "Permissions" file path of the given user's cached files, from the given permissions file path within
        /// the model branch directory.  That allows assignment of the permissions path (target of the name resolution of a uri with protocol "permission")
        /// to either the model branch directory (no transactional safety implemented), or to the userName user's "Permissions" folder when transactional safety
        /// is in effect.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="permissionFilePathInModelStorage"></param>
        /// <returns></returns>
        public static string PermissionFilePathInUsersTransactionalStore(ServiceModelSessionToken token, string permissionFilePathInModelStorage) {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled()) { 
                return (permissionFilePathInModelStorage);
            }
            string permissionUserFolderPath = UserModelPermissionsPath(token);
            string permissionFileName = Path.GetFileName(permissionFilePathInModelStorage);
            return ( Path.Combine(permissionUserFolderPath, permissionFileName));
        }

        /// <summary>
        /// This method compiles the "model data storage path" for a given strStoragePath and strFileName, and uses 
        /// TransactionalSafety.UserModelDataPath(strModelPath, strUserName) protected code to use the userName-specific data folder 
        /// for that model branch, instead of the standard folder for that model branch.
        /// </summary>
        /// <param name="strStoragePath"></param>
        /// <param name="strFileName"></param>
        /// <param name="strSessionTokenString"></param>
        /// <returns>null if strStoragePath or strFileName is empty, or if the resulting path would lie outside its data folder</returns>
        public static string GetPathForFileUploadOrDownload(string strStoragePath, string strFileName,
            string strSessionTokenString) {
            if (string.IsNullOrEmpty(strStoragePath) || string.IsNullOrEmpty(strFileName)) {
                return (null);
            }
            if (ServerDebugMode.IsTransactionalSafetyEnabled()) {
                if (!string.IsNullOrEmpty(strSessionTokenString)) {
                    string strUserName = ServiceSessionToken.UserNameFromContentString(strSessionTokenString);
                    if (!string.IsNullOrEmpty(strUserName)) {
                        // Any failure while building the per-user path, such as an invalid
                        // character, falls through to the shared model data folder below instead
                        // of reaching the caller.
                        try {
                            string modelStoragePath = DataStorageUtils.getModelStoragePathUsingModelPath(strStoragePath);
                            string usersRootPath = Path.Combine(modelStoragePath, DataStorageUtils.usersRootFolderNameForTransactionalSafety());
                            string dataPath = UserModelDataPath(modelStoragePath, strUserName);
                            string userFilePath = Path.Combine(dataPath, strFileName);
                            // Both checks are needed: the user name could carry ".." or a rooted
                            // path and climb out of the users root, and the file name could climb
                            // out of the user's data folder; either escape returns null rather
                            // than a path.
                            if (!IsPathUnderFolder(usersRootPath, dataPath) || !IsPathUnderFolder(dataPath, userFilePath)) {
                                return (null);
                            }
                            return (userFilePath);
                        }
                        catch (Exception) {
                            // fall through;
                        }
                    }
                }
            }
            string modelDataPath = DataStorageUtils.getModelDataPathUsingModelPath(strStoragePath);
            // The name is joined by string concatenation, so a rooted file name does not replace
            // the folder as Path.Combine would; the check below still rejects any result that
            // resolves outside the folder.
            string filePath = modelDataPath + @"\" + strFileName;
            if (!IsPathUnderFolder(modelDataPath, filePath)) {
                return (null);
            }
            return (filePath);
        }

        /// <summary>
        /// Determines whether the given path, once fully resolved, lies below the given folder.
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private static bool IsPathUnderFolder(string folderPath, string path) {
            // The trailing separator stops a sibling folder sharing the prefix from matching: with
            // folder "C:\a\data", the path "C:\a\data2\x" fails while "C:\a\data\x" passes. An
            // empty folder is taken as the current directory.
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // Comparison ignores case because Windows paths are case-insensitive; the folder
            // itself never matches, only entries beneath it.
            return (fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This method insures that both the data folder and the Permissions folder, associated with a given model branch, exist in 
        /// the circumstance of transactional safety.
        /// </summary>
        /// <param name="message"></param>
        public static void CreateDataFolder(SaveRequestMessage message) {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled()) {
                return;
            }
            string strUserModelDataPath = UserModelDataPath(message.SessionToken);
            // A marker left by a first pass means this request is the second pass. The data folder
            // must not be dumped here, or the files uploaded in the first pass would be lost; only
            // the marker is removed.
            if ((!message.FirstPassForCreateNewCentral) && IsCommitForCreateNewCentralSecondPass(message)) { // In this case, we do not want to create the Data folder, because it will cause us to erase
                                                                                                          // the hard-earned first-pass result, which is that we are still polling for more model files uploaded speculatively, before
                                                                                                          // we instantiate the CreateNewCentralFirstPassCommand to perform the first and second passes of the CreateNewCentralCommand execution.
                DeleteNewCentralFirstPassToken(message, strUserModelDataPath);
                return;
            }
            // Any earlier upload left in the staging folder is cleared so a new version never
            // mixes with stale files.
            if (Directory.Exists(strUserModelDataPath)) { // should delete any files before writing new ones
                DataStorageUtils.dumpFolder(strUserModelDataPath, true);
            } else {
                Directory.CreateDirectory(strUserModelDataPath);
            }
            // The marker is written after the folder is emptied, since the dump would otherwise
            // delete it.
            if (message.FirstPassForCreateNewCentral) {
                CreateNewCentralFirstPassToken(message, strUserModelDataPath);
            } // else for this case, nothing to do for the second pass command, because we don't want to delete anything
              // from the model data folder, because we are speculatively uploading info for an additional sequest simultaneously.
        }

        /// <summary>
        /// This method insures that the Permissions folder exists, in case of transactional safety.
        /// </summary>
        /// <param name="token"></param>
        public static void CreatePermissionsFolder(ServiceModelSessionToken token) {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled()) {
                return;
            }
            string strUserModelPermissionsPath = UserModelPermissionsPath(token);
            if (!Directory.Exists(strUserModelPermissionsPath)) {
                Directory.CreateDirectory(strUserModelPermissionsPath);
            }
        }

        /// <summary>
        /// This method detects whether the current request is the second pass of 2-phase CreateNewCentral execution
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsCommitForCreateNewCentralSecondPass(SaveRequestMessage message) {
            // Presence of the marker file is the only signal of a second pass; no state is held in
            // memory between requests.
            return (File.Exists(Path.Combine(UserModelDataPath(message.SessionToken), TransactionalSafety.CreateNewCentralFirstPassTokenName())));
        }

        /// <summary>
        /// This method deletes the CreateNewCentral file that is used to indicate the first pass of a 2-phase execution.
        /// </summary>
        /// <param name="strUserModelDataPath"></param>
        public static void DeleteNewCentralFirstPassToken(SaveRequestMessage message, string strUserModelDataPath) { // for the CreateNewCentral command
            string filePath = Path.Combine(strUserModelDataPath, TransactionalSafety.CreateNewCentralFirstPassTokenName());
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// write the sentinel file that tells the system the CreateNewCentral command has executed the first commit stage.
        /// </summary>
        /// <param name="strUserModelDataPath"></param>
        public static void CreateNewCentralFirstPassToken(SaveRequestMessage message, string strUserModelDataPath) { // for the CreateNewCentral command
            string filePath = Path.Combine(strUserModelDataPath, TransactionalSafety.CreateNewCentralFirstPassTokenName());
            // The stream from File.Create is disposed at once so the empty marker is not left open
            // and locked.
            using (File.Create(filePath)) {
                // nothing to do here
            }
        }


        /// <summary>
        /// This method moves files from the User-specific model storage folder to the model branch folder, after first deleting any existing files 
        /// in the model branch folder that have the same name.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="version"></param>
        /// <param name="firstPassForCreateNewCentral"></param>
        /// <param name="comment"></param>
        /// <param name="listOfFiles"></param>
        public static void CommitData(ServiceModelSessionToken sessionToken, VersionNumber version, bool firstPassForCreateNewCentral, string comment, out string[] listOfFiles) {
            listOfFiles = null;
            if (!ServerDebugMode.IsTransactionalSafetyEnabled()) {
                return;
            }
            string strModelPath = DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath);
            string strPath = DataStorageUtils.getModelDataPathUsingModelPath(sessionToken.ModelPath);
            string strUserModelDataPath = UserModelDataPath(strModelPath, sessionToken.UserName);
            DataStorageUtils.LogMessage("Beginning to CommitData to location:"+strPath);
            if (Directory.Exists(strUserModelDataPath)) {
                // The list is taken before the move, so it holds the staging paths, not the
                // destination paths; it stays null when there is no staging folder.
                listOfFiles = Directory.GetFiles(strUserModelDataPath);
                foreach (string file in Directory.GetFiles(strUserModelDataPath)) {
                    // A file of the same name in the model data folder is deleted first because
                    // File.Move throws when the target exists. The delete and move are separate
                    // steps, so a failure between them leaves the target missing.
                    string f = Path.Combine(strPath, Path.GetFileName(file));
                    if (File.Exists(f)) {
                        File.Delete(f);
                    }
                    File.Move(file, f);
                }
            }
            DataStorageUtils.LogMessage("Ending CommitData for location:" + strPath);
        }

        /// <summary>
        /// This method copies files from the User-specific Permissions folder to the model branch Permissions folder, after first deleting any existing files
        /// in the model branch.
        /// </summary>
        /// <param name="token"></param>
        public static void CommitPermissions(ServiceModelSessionToken token) {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled()) {
                return;
            }
            string strUserPermissionsPath = UserModelPermissionsPath(token);
            string modelPermissionsPath = DataStorageUtils.getModelPermissionsPathUsingModelPath(token.ModelPath);
            if (!Directory.Exists(strUserPermissionsPath)) {
                return; // this is just because the permission message did not create new files during Execute.
            }
            // Files are moved, not copied, so the user's permissions cache is empty after a
            // commit; the next Execute stage fills it again.
            foreach (string file in Directory.GetFiles(strUserPermissionsPath)) {
                string f = Path.Combine(modelPermissionsPath, Path.GetFileName(file));
                if (File.Exists(f)) {
                    File.Delete(f);
                }
                File.Move(file, f);
            }
        }

        /// <summary>
        /// The Permissions files are cached when we upload request messages that might modify them.
        /// If the command fails (because of a violation of the Change Management policy), then we 
        /// might change the model resources again, without modifying the permissions, because the
        /// subsequent command might not require permissions.  This situation would force us to
        /// check whether the cached permissions have changed, when the commit transaction occurs.
        /// To avoid that wasted effort, instead we make sure that we always copy the model folder 
        /// permissions into the UserContent model folder permissions cache, in the Execute stage.
        /// Then in the commit stage, we just copy the permission folder, without ever having to 
        /// run a hashing process to see if the permissions files have changed.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="permissionsUtils"></param>
        public static void CopyPermissionFilesToUserPermissionFolder(ServiceModelSessionToken token, DataStoragePermissionsUtils permissionsUtils) {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled()) {
                return;
            }
            string strUserPermissionsPath = UserModelPermissionsPath(token);
            string inFile = null;
            // The loop relies on the PermissionType values from Attribute to Participant being
            // contiguous, so every type in between is copied.
            for (PermissionType permissionType = PermissionType.Attribute; permissionType <= PermissionType.Participant; permissionType++) {
                inFile = permissionsUtils.getPermissionPath(permissionType);
                try {
                    string fileName = Path.GetFileName(inFile);
                    // Overwrite is on so the cache always reflects the current model permissions,
                    // even when the cache already holds an older copy.
                    File.Copy(inFile, Path.Combine(strUserPermissionsPath, fileName), overwrite: true);
                }
                catch (FileNotFoundException) {
                    // don't do anything if we run into a file that isn't there
                    // this can happen if we have a permissions folder but we don't
                    // have all of the possible permission files in it
                }
            }
        }
    }
}
