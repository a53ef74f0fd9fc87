/*
 * Scans a model's data folder for versioned stream files, decides which file of each stream to
 * keep, and can delete the files it passed over. Initialize fills two maps and two deletion lists
 * from file names alone. Non-element streams are keyed by data name and major version, and element
 * .rws streams by stream number and element count. GetLatestStreamFiles reports the kept files and
 * DeleteOldStreamFiles removes the others. Both call Initialize first unless it has already
 * succeeded, and afterwards reuse its results without rescanning the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DataStorage.Data;

namespace DataStorageUtility
{
    public class ModelDataVersionManager
    {
        private class NonElemStreamVersionAndFileNamePair
        {
            public NonElemStreamVersionAndFileNamePair(VersionNumber version, string filename)
            {
                StreamVersion = version;
                StreamFileName = filename;
            }

            public VersionNumber StreamVersion { get; set; }
            public string StreamFileName { get; set; }
        }

        /// <summary>
        /// ElementCount is the number after the underscore in an .rws file name.
        /// </summary>
        private class ElemStreamElementCountAndFileNamePair
        {
            public ElemStreamElementCountAndFileNamePair(int elemCount, string filename)
            {
                ElementCount = elemCount;
                StreamFileName = filename;
            }

            public int ElementCount { get; set; }
            public string StreamFileName { get; set; }
        }

        /// <summary>
        /// The last stream type in the inclusive range that Initialize and CheckSanity walk,
        /// starting from mdstGlobalData.
        /// </summary>
        public DataStorageUtility.ModelStorage.ModelDataStreamType LastModelDataStreamType
        {
            get
            {
                return mLastModelDataStreamType;
            }
        }

        private string mModelDataPath;
        private DataFormatVersion mDataFormatVersion;
        private bool mIsInitialized;
        /// <summary>
        /// Maps each non-element stream data name to the highest whole-major-version file found for
        /// it.
        /// </summary>
        private IDictionary<string, NonElemStreamVersionAndFileNamePair> mNonElementStreamLatestVersionDict = null;
        /// <summary>
        /// Non-element files passed over during the scan, deleted by DeleteOldStreamFiles.
        /// </summary>
        private ICollection<string> mNonElementStreamFileNamesToDelete = null;
   
        // RWS number is int32, and dictionary key will be the number.
        private IDictionary<int, ElemStreamElementCountAndFileNamePair> mElementStreamLatestVersionDict = null;
        /// <summary>
        /// Element files passed over during the scan. Per stream number, only the file with the
        /// lowest element count is kept.
        /// </summary>
        private ICollection<string> mElementStreamFileNamesToDelete = null;

        /// <summary>
        /// The highest element stream number accepted, or -1 when none was. That stream is kept and
        /// reported even when its element count is zero.
        /// </summary>
        private int mLatestElementStreamNum = -1;

        private DataStorageUtility.ModelStorage.ModelDataStreamType mLastModelDataStreamType = DataStorageUtility.ModelStorage.ModelDataStreamType.mdstTransmissionData;

        /// <summary>
        /// Runs a full scan with the sanity check on the session's model and deletes the files it
        /// passed over. Any exception is logged and swallowed, so callers never see a failure.
        /// </summary>
        public static void PurgeOldDataVersions(DataStorageDataContract.ServiceModelSessionToken sessionToken)
        {
            try
            {
                DataStorageUtils.LogMessage("Begin to PurgeOldDataVersions to model: " + sessionToken.ModelPath);
                string modelStoragePath = DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath);
                ModelDataVersionManager modelDataVerMgr = new ModelDataVersionManager(modelStoragePath);
                modelDataVerMgr.DeleteOldStreamFiles();

                DataStorageUtils.LogMessage("End to PurgeOldDataVersions to model: " + sessionToken.ModelPath);
            }
            catch(System.Exception e)
            {
                DataStorageUtils.LogMessage(e);
            }
        }

        /// <summary>
        /// Derives the data folder and the format version from the model storage path, then
        /// continues in the two-argument constructor.
        /// </summary>
        public ModelDataVersionManager(string strModelStoragePath)
            : this(DataStorageUtils.getModelDataPathUsingModelStoragePath(strModelStoragePath), ModelIdentificationFile.DataFormatVersionFromModelStoragePath(strModelStoragePath))
        {
        }
        public ModelDataVersionManager(string modelDataPath, DataFormatVersion formatVersion)
        {
            mModelDataPath = modelDataPath;
            mDataFormatVersion = formatVersion;
            mIsInitialized = false;

            // The format version sets the upper bound of the stream types scanned, so a Revit
            // Server model stops at mdstBasicFileInfo.
            switch (mDataFormatVersion)
            {
                case DataFormatVersion.dfvRevitServer:
                    mLastModelDataStreamType = DataStorageUtility.ModelStorage.ModelDataStreamType.mdstBasicFileInfo;
                    break;
                default:
                    mLastModelDataStreamType = DataStorageUtility.ModelStorage.ModelDataStreamType.mdstTransmissionData;
                    break;
            };
        }

        public bool Initialize(bool checkSanity)
        {
            // Cleared first so that a throw from the directory check or from CheckSanity leaves
            // the manager uninitialized.
            mIsInitialized = false;
            if (string.IsNullOrEmpty(mModelDataPath) || !Directory.Exists(mModelDataPath))
            {
                throw new DirectoryNotFoundException("Not found " + mModelDataPath);
            }

            // Fresh collections each call, so a rescan never mixes in results from an earlier one.
            mNonElementStreamLatestVersionDict = new Dictionary<string, NonElemStreamVersionAndFileNamePair>();
            mNonElementStreamFileNamesToDelete = new List<string>();
            mElementStreamLatestVersionDict = new Dictionary<int, ElemStreamElementCountAndFileNamePair>();
            mElementStreamFileNamesToDelete = new List<string>();
            mLatestElementStreamNum = -1;
            
            // search non-element streams
            for (DataStorageUtility.ModelStorage.ModelDataStreamType modelDataStreamType = DataStorageUtility.ModelStorage.ModelDataStreamType.mdstGlobalData;
                modelDataStreamType <= mLastModelDataStreamType; ++modelDataStreamType)
            {
                DataStorageUtility.ModelStorage.ModelDataStreamIdentifier modelDataStreamIdentifier = new DataStorageUtility.ModelStorage.ModelDataStreamIdentifier(modelDataStreamType);
                string strStreamDataName = modelDataStreamIdentifier.DataName;
                // The pattern accepts dotted names such as name.3.dat and name.3.1.dat, and
                // DetermineNonElementStream then parses them.
                string strStreamFilename = strStreamDataName + ".*.dat";
                // search files
                string[] strFilePaths = Directory.GetFiles(mModelDataPath, strStreamFilename);
                foreach (string file in strFilePaths)
                {
                    // if the file is not a data file, skip
                    if (string.Compare(Path.GetExtension(file).ToLowerInvariant(), ".dat") != 0)
                        continue;

                    string filename = Path.GetFileName(file);
                    DetermineNonElementStream(strStreamDataName, filename);
                }// foreach
            }

            // search element streams
            string elemStreamFilename = "*.rws";
            string[] allRWSPath = Directory.GetFiles(mModelDataPath, elemStreamFilename);
            foreach (string rwsPath in allRWSPath)
            {
                // The same extension check, dropping names such as .rwsx that the pattern also
                // matches.
                if (string.Compare(Path.GetExtension(rwsPath).ToLowerInvariant(), ".rws") != 0)
                    continue;

                string filename = Path.GetFileName(rwsPath);
                DetermineElementStream(filename);
            }

            // When checkSanity is false, the scan counts as initialized whatever it found. When it
            // is true, CheckSanity either returns true or throws, and the throw skips the next
            // line.
            bool result = !checkSanity || CheckSanity();
            mIsInitialized = result;
            return result;
        }

        /// <summary>
        /// Files are deleted only after a successful scan that includes the sanity check. A missing
        /// folder or a failed check is swallowed, and then nothing is deleted.
        /// </summary>
        public void DeleteOldStreamFiles()
        {
            try
            {
                if (!mIsInitialized)
                    if (!Initialize(true))
                        return;
            }
            catch(Exception )
            {
                return;
            }

            if (mNonElementStreamFileNamesToDelete != null &&
                mNonElementStreamFileNamesToDelete.Count > 0)
            {
                foreach (string fileName in mNonElementStreamFileNamesToDelete)
                {
                    string fullPath = Path.Combine(mModelDataPath, fileName);
                    File.Delete(fullPath);
                }
            }

            if (mElementStreamFileNamesToDelete != null &&
                mElementStreamFileNamesToDelete.Count > 0)
            {
                foreach (string fileName in mElementStreamFileNamesToDelete)
                {
                    string fullPath = Path.Combine(mModelDataPath, fileName);
                    File.Delete(fullPath);
                }
            }

            // The kept file of each element stream whose element count is zero or less is also
            // deleted. The highest stream number is the exception, so 0_5, 1_0 and 2_0 leave 0_5
            // and 2_0.
            foreach (int elemStreamNum in mElementStreamLatestVersionDict.Keys)
            {
                if (mElementStreamLatestVersionDict[elemStreamNum].ElementCount <= 0 &&
                    elemStreamNum != mLatestElementStreamNum)
                {
                    string elemStreamFileName = mElementStreamLatestVersionDict[elemStreamNum].StreamFileName;
                    string fullPath = Path.Combine(mModelDataPath, elemStreamFileName);
                    File.Delete(fullPath);
                }
            }
        }
        public bool GetLatestStreamFiles(ref IDictionary<string, string> nonElemStreamFiles, ref IDictionary<int, string> elemStreamFiles)
        {
            return GetLatestStreamFiles(ref nonElemStreamFiles, ref elemStreamFiles, true);
        }
        /// <summary>
        /// The caller supplies both dictionaries and gets full paths added to them. A key already
        /// present makes Add throw. Unlike DeleteOldStreamFiles, scan and sanity failures propagate
        /// to the caller.
        /// </summary>
        public bool GetLatestStreamFiles(ref IDictionary<string, string> nonElemStreamFiles, ref IDictionary<int, string> elemStreamFiles, bool checkSanity)
        {
            try
            {
                if (!mIsInitialized)
                    if (!Initialize(checkSanity))
                        return false;
            }
            catch(Exception )
            {
                throw;
            }

            foreach (string nonElemStreamName in mNonElementStreamLatestVersionDict.Keys)
            {
                nonElemStreamFiles.Add(
                    nonElemStreamName,
                    Path.Combine(mModelDataPath, mNonElementStreamLatestVersionDict[nonElemStreamName].StreamFileName));
            }

            // With 0_5, 1_0 and 2_0 on disk, streams 0 and 2 are reported and stream 1 is skipped.
            foreach (int elemStreamNum in mElementStreamLatestVersionDict.Keys)
            {
                // Make sure the latest RWS is included, even if no elements exist
                if (mElementStreamLatestVersionDict[elemStreamNum].ElementCount > 0 || elemStreamNum == mLatestElementStreamNum)
                {
                    elemStreamFiles.Add(
                        elemStreamNum,
                        Path.Combine(mModelDataPath, mElementStreamLatestVersionDict[elemStreamNum].StreamFileName));
                }
            }

            return true;
        }

        /// <summary>
        /// Handles names of the form data.major.dat and data.major.minor.dat. For one stream,
        /// name.3.dat is replaced by name.5.dat and goes on the delete list. name.5.1.dat also goes
        /// on the list, because any file with a minor part is a delete candidate and never the kept
        /// file.
        /// </summary>
        private void DetermineNonElementStream(string nonElementStreamDataName, string nonElementStreamFileName)
        {
            // nonElementStreamDataName must be lower case.
            if (string.IsNullOrEmpty(nonElementStreamDataName) ||
                string.IsNullOrEmpty(nonElementStreamFileName))
                return;

            char[] splitterSymbol = { '.' };
            string[] parts = Path.GetFileNameWithoutExtension(nonElementStreamFileName).Split(splitterSymbol);
            // Only two or three dot-separated parts are accepted; other shapes are ignored and
            // left on disk.
            if (parts.Length <= 1 || parts.Length >= 4)
                return;

            int majorVersionNumber = -1;
            try
            {
                majorVersionNumber = Convert.ToInt32(parts[1]);
            }
            catch(Exception )
            {
                return;
            }
            // The first part, lower-cased, must equal the data name exactly. A negative or
            // unparsable major version makes the file ignored rather than deleted.
            bool isValidNonElementStream = nonElementStreamDataName.CompareTo(parts[0].ToLower()) == 0
                                            && majorVersionNumber >= 0;

            if (!isValidNonElementStream)
                return;

            VersionNumber versionNumber = null;
            if (parts.Length == 2)
            {
                // no minor version
                versionNumber = new VersionNumber(majorVersionNumber);
            }
            else
            {
                // check if the minor is legal
                int minorVersionNumber = -1;
                try
                {
                    minorVersionNumber = Convert.ToInt32(parts[2]);
                }
                catch (Exception)
                {
                    return;
                }
                if( minorVersionNumber >= 0)
                {
                    mNonElementStreamFileNamesToDelete.Add(nonElementStreamFileName);
                }
                return;
            }

            // save the first non-element stream file name
            if (!mNonElementStreamLatestVersionDict.ContainsKey(nonElementStreamDataName))
            {
                mNonElementStreamLatestVersionDict[nonElementStreamDataName] = new NonElemStreamVersionAndFileNamePair(versionNumber, nonElementStreamFileName);
                return;
            }

            NonElemStreamVersionAndFileNamePair savedItem = mNonElementStreamLatestVersionDict[nonElementStreamDataName]; 
            // judge which version is newer
            if (versionNumber.Version > savedItem.StreamVersion.Version)
            {
                // newer version found
                mNonElementStreamLatestVersionDict[nonElementStreamDataName] = new NonElemStreamVersionAndFileNamePair(versionNumber, nonElementStreamFileName);
                mNonElementStreamFileNamesToDelete.Add(savedItem.StreamFileName);
            }
            else if (versionNumber.Version == savedItem.StreamVersion.Version)
                return;// same version
            else//current version is older
            {
                mNonElementStreamFileNamesToDelete.Add(nonElementStreamFileName);
            }
        }

        /// <summary>
        /// Handles names of the form stream_count.rws and keeps, per stream number, the file with
        /// the lowest count. With 2_10.rws and 2_4.rws, 2_4.rws is kept and 2_10.rws goes on the
        /// delete list whatever the order in which they are scanned.
        /// </summary>
        private void DetermineElementStream(string elementStreamFileName)
        {
            if (string.IsNullOrEmpty(elementStreamFileName))
                return;

            char[] splitterSymbol = { '_' };
            string[] parts = Path.GetFileNameWithoutExtension(elementStreamFileName).Split(splitterSymbol);
            // Names without exactly one underscore, or with a negative or non-numeric part, are
            // ignored and left on disk.
            if (parts.Length != 2)
                return;
            
            int nStreamNum = -1;
            int nElementNum = -1;
            try
            {
                nStreamNum = Convert.ToInt32(parts[0]);
                nElementNum = Convert.ToInt32(parts[1]);
            }
            catch(Exception)
            {
                return;
            }
            if (nStreamNum < 0 || nElementNum < 0)
                return;

            if (!mElementStreamLatestVersionDict.ContainsKey(nStreamNum))
            {
                mElementStreamLatestVersionDict[nStreamNum] = new ElemStreamElementCountAndFileNamePair(nElementNum, elementStreamFileName);
                // The highest stream number is updated only when a number is first seen, since a
                // later file for a known number cannot raise it.
                mLatestElementStreamNum = Math.Max(mLatestElementStreamNum, nStreamNum);
                return;
            }

            ElemStreamElementCountAndFileNamePair savedItem = mElementStreamLatestVersionDict[nStreamNum];
            if (nElementNum < savedItem.ElementCount)
            {
                mElementStreamLatestVersionDict[nStreamNum] = new ElemStreamElementCountAndFileNamePair(
                    nElementNum, elementStreamFileName); // update
                mElementStreamFileNamesToDelete.Add(savedItem.StreamFileName);
            }
            else if (nElementNum == savedItem.ElementCount)
                return;
            else
            {
                mElementStreamFileNamesToDelete.Add(elementStreamFileName);
            }
        }

        /// <summary>
        /// Each stream type in the range needs an entry whose version is valid and whose file still
        /// exists. There must be at least one element stream, and each kept element file must
        /// exist. Each failure is logged and thrown as FileNotFoundException, so false comes back
        /// only when the scan maps were never built.
        /// </summary>
        private bool CheckSanity()
        {
            if (mNonElementStreamLatestVersionDict == null ||
                mElementStreamLatestVersionDict == null)
                return false;

            for (DataStorageUtility.ModelStorage.ModelDataStreamType modelDataStreamType = DataStorageUtility.ModelStorage.ModelDataStreamType.mdstGlobalData;
                modelDataStreamType <= mLastModelDataStreamType; ++modelDataStreamType)
            {
                DataStorageUtility.ModelStorage.ModelDataStreamIdentifier modelDataStreamIdentifier = new DataStorageUtility.ModelStorage.ModelDataStreamIdentifier(modelDataStreamType);

                // Lower-cased here before the lookup, because the map is keyed by the data name as
                // Initialize passed it.
                string strStreamDataName = modelDataStreamIdentifier.DataName.ToLower();
                if (!mNonElementStreamLatestVersionDict.ContainsKey(strStreamDataName))
                {
                    DataStorageUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: stream [{0:s}] does not exist.",
                        strStreamDataName));
                    throw new FileNotFoundException("Not found stream file.", strStreamDataName);
                }

                NonElemStreamVersionAndFileNamePair valueItem = mNonElementStreamLatestVersionDict[strStreamDataName];
                if (!valueItem.StreamVersion.isValid() ||
                    !File.Exists(Path.Combine(mModelDataPath, valueItem.StreamFileName)))
                {
                    DataStorageUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: stream [{0:s}] has invliad version ({1:d},{2:d}) or nonexisting stream file {3:s}.",
                        strStreamDataName,
                        valueItem.StreamVersion.Major,
                        valueItem.StreamVersion.Minor,
                        valueItem.StreamFileName));
                    throw new FileNotFoundException("Not found latest stream file.", strStreamDataName);
                }
            }

            if (mElementStreamLatestVersionDict.Count <= 0)
            {
                DataStorageUtils.LogMessage("ModelDataVersionManager Sanity Check: have no valid element stream.");
                throw new FileNotFoundException("Not found any element stream file.");
            }

            foreach (var valuePair in mElementStreamLatestVersionDict.Values)
            {
                if (!File.Exists(Path.Combine(mModelDataPath, valuePair.StreamFileName)))
                {
                    DataStorageUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: element stream file {0:s} does not exists.",
                        valuePair.StreamFileName));
                    throw new FileNotFoundException("Not found stream file.", valuePair.StreamFileName);
                }
            }
            return true;
        }
    }
}
