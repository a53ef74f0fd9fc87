using System;
using DataStorageDataContract;
using DataStorageUtility.Logging;

namespace CommandServiceClient
{
    /// <summary>
    /// Path helpers for backup folders, plus logging and folder-reset utilities.
    /// </summary>
    public static class DataStorageClientUtils
    {
        /// <summary>
        /// Puts fileName inside the model's backup folder. For example "C:\\m\\Hotel.rvt" with
        /// "f.dat" gives "C:\\m\\Hotel_backup\\f.dat".
        /// </summary>
        public static string getBackUpStreamPathFromModelPath(string modelPath, string fileName)
        {
            string strPath = null;

            string strParent = System.IO.Path.GetDirectoryName(modelPath);
            string strCentralFile = System.IO.Path.GetFileNameWithoutExtension(modelPath);

            strPath = System.IO.Path.Combine(strParent, strCentralFile);
            // The suffix is appended to the folder name as text, not added as a path segment.
            strPath += gBackUpFolderSuffix;
            strPath = System.IO.Path.Combine(strPath, fileName);

            return strPath;
        }

        /// <summary>
        /// Inverse of getBackUpStreamPathFromModelPath. It takes the folder that holds the file,
        /// strips "_backup", and appends ".rvt". It returns empty when the folder does not end in
        /// the suffix.
        /// </summary>
        public static string getModelPathFromBackupStreamPath(string strFilePath)
        {
            if (string.IsNullOrEmpty(strFilePath))
            {
                return string.Empty;
            }

            // Separators are normalised to single backslashes first, so the LastIndexOf('\\')
            // below finds the real parent boundary.
            string strFile = strFilePath.Replace('/', '\\').Replace("\\\\", "\\");
            string backupFolderSuffix = gBackUpFolderSuffix;

            // Extract Folder Path , not really care about file path any more.
            string strFolderPath = System.IO.Path.GetDirectoryName(strFile);
            // -1 means the folder part has no backslash, so it is a bare folder name.
            int folderPathStartIndex = strFolderPath.LastIndexOf('\\');

            string backUpFolderName = strFolderPath.Substring(folderPathStartIndex + 1);

            // The suffix match ignores case, which is why Remove uses the suffix length rather
            // than a second text search.
            if (backUpFolderName.EndsWith(backupFolderSuffix, true, null))
            {
                backUpFolderName = backUpFolderName.Remove(backUpFolderName.Length - backupFolderSuffix.Length);

                if (folderPathStartIndex == -1)
                {
                    return backUpFolderName + gstrCentralFolderRvtExt;
                }
                else
                {
                    // "C:\\m\\Hotel_backup\\f.dat" becomes "C:\\m\\Hotel.rvt".
                    return strFolderPath.Remove(strFolderPath.Length - backupFolderSuffix.Length) + gstrCentralFolderRvtExt;
                }
            }

            return string.Empty;
        }

        public static string getModelNameFromBackupStreamPath(string strFilePath)
        {
            if (string.IsNullOrEmpty(strFilePath))
            {
                return string.Empty;
            }

            string strModelPath = getModelPathFromBackupStreamPath(strFilePath);
            if (string.IsNullOrEmpty(strModelPath))
            {
                return string.Empty;
            }

            // When there is no backslash, the index is -1 and Substring(0) returns the whole path.
            int nNameIndex = strModelPath.LastIndexOf('\\');

            return strModelPath.Substring(nNameIndex + 1);
        }

        public const string gstrCentralFolderRvtExt = ".rvt";
        public const string gBackUpFolderSuffix       = "_backup";

        /// <summary>
        /// Print out a message line to the log file
        /// </summary>
        /// <param name="strMessage">The message will go to the file</param>
        public static void LogMessage(string strMessage)
        {
            LogUtility.logComment(strMessage);
        }

        /// <summary>
        /// Log the exception
        /// </summary>
        /// <param name="e">The Exception</param>
        public static void LogMessage(System.Exception e)
        {
            LogUtility.logException(e);
        }

        /// <summary>
        /// Destroy a directory, with contents, and recreate it if desired
        /// </summary>
        /// <param name="strFolderPath">Folder to dump, and possibly recreate</param>
        /// <param name="bRecreate">If false, this function will dump entire folder</param>
        /// <returns>True for success</returns>
        public static bool dumpFolder(string strFolderPath, bool bRecreate)
        {
            return DataStorageUtility.DataStorageUtils.dumpFolder(strFolderPath, bRecreate);
        }

        static string m_strCurrentProcessName = string.Empty;
    }
}
