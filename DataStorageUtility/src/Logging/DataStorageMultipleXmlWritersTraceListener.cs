using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DataStorageUtility.Logging {
    /// <summary>
    /// This class is much like XmlWriterTraceListener, but with a few modifications
    /// 1) Files are numbered to preserve earlier entries rather than overwritten
    /// 2) Automatic maximum file size and/or maximum file count can be enabled
    /// Essentially, this is our own take on the size-based rolling file logging
    /// mechanism (http://en.wikipedia.org/wiki/Rolling_file_logging).
    /// </summary>
    public class DataStorageMultipleXmlWritersTraceListener : XmlWriterTraceListener {
        private String mDirectoryPath = String.Empty;
        private String mFileNameWithoutExt = String.Empty;
        private String mFileExtension = String.Empty;

        private const String sFileCountQuotaAttribute = "maxFileCount";
        private const String sFileSizeQuotaAttribute = "maxFileSizeInKB";
        private const String sDefaultLogFileName = "defaultLogFile";
        private const String sDefaultLogFileExtension = ".svclog";
        private const Int32 sDefaultMaxFileCount = 4;
        /// <summary>
        /// Used as bytes: 256 MB. A configured maxFileSizeInKB is multiplied by 1024 to match.
        /// </summary>
        private const Int32 sDefaultMaxFileSize = 256 * 1024 * 1024;

        private Int32 mMaxFileCount = -1;
        private Int32 MaxFileCount {
            get {
                // A value of zero or less means not yet read, so the attribute is parsed once on
                // first use; a bad or non-positive value falls back to 4 files.
                if (mMaxFileCount <= 0) {
                    try {
                        String attribMaxFileCount = Attributes[sFileCountQuotaAttribute];
                        if (attribMaxFileCount != null) {
                            mMaxFileCount = Int32.Parse(attribMaxFileCount);
                        }
                    } catch (Exception) {}
                    if (mMaxFileCount <= 0) {
                        mMaxFileCount = sDefaultMaxFileCount;
                    }
                }
                return mMaxFileCount;
            }
        }

        private Int32 mMaxFileSize = -1;
        private Int32 MaxFileSize {
            get {
                if (mMaxFileSize <= 0) {
                    try {
                        String attribMaxFileSize = Attributes[sFileSizeQuotaAttribute];
                        if (attribMaxFileSize != null) {
                            // The product is in bytes, so 1024 KB gives 1048576. A value above
                            // about 2 GB wraps to zero or negative under unchecked arithmetic and
                            // then falls back to the default.
                            mMaxFileSize = Int32.Parse(attribMaxFileSize)*1024;
                        }
                    } catch (Exception) {}
                    if (mMaxFileSize <= 0) {
                        mMaxFileSize = sDefaultMaxFileSize;
                    }
                }
                return mMaxFileSize;
            }
        }

        private Queue<String> mExistingNumberedFilePathQueue = null;
        private Int32 mExistingGreatestFileNum = -1;

        private FileStream mCurrentFileStream = null;

        public DataStorageMultipleXmlWritersTraceListener(String filePath)
            : base(new MemoryStream()) {
            mDirectoryPath = Path.GetDirectoryName(filePath);
            mFileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            mFileExtension = Path.GetExtension(filePath);

        }

        public DataStorageMultipleXmlWritersTraceListener()
            //Using a GUID avoids the possibility of overwriting 
            : this(String.Format("{0}.{1}{2}", sDefaultLogFileName, Guid.NewGuid(), sDefaultLogFileExtension)) { }

        protected override String[] GetSupportedAttributes() {
            String[] baseAttribs = base.GetSupportedAttributes();

            Int32 nBaseAttribs = (baseAttribs != null) ? baseAttribs.Length: 0;
            Int32 nOurAttribs = nBaseAttribs + 2; // <-- There are FILE_SIZE_QUOTA and FILE_COUNT_QUOTA, for a total of 2

            String[] ourAttribs = new String[nOurAttribs];
            if(baseAttribs != null) {
                Array.Copy(baseAttribs, ourAttribs, baseAttribs.Length);
            }
            ourAttribs[nOurAttribs - 2] = sFileCountQuotaAttribute;
            ourAttribs[nOurAttribs - 1] = sFileSizeQuotaAttribute;
            return ourAttribs;
        }

        //We use this set of methods to incrementally check for quota 
        //violations, as TraceListener is missing an Init function 
        //that's called before any Trace* function.  Instead of waiting
        //until the log has grown too large, we proactively check for
        //quota before each individual trace write
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data) {
            checkQuota();
            base.TraceData(eventCache, source, eventType, id, data);
        }
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id) {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id);
        }
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data) {
            checkQuota();
            base.TraceData(eventCache, source, eventType, id, data);
        }
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args) {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id, format, args);
        }
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id, message);
        }
        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId) {
            checkQuota();
            base.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        private void checkQuota() {
            // The quota is checked before each write, so a file can end a little over the limit by
            // the size of the last entry.
            if((mCurrentFileStream == null) || (mCurrentFileStream.Length >= MaxFileSize)) {
                createNewFileStream();
            }
        }

        //Guarantees us mCurrentFileStream will be a new FileStream based
        //on a new numbered file.  Code is very similar to the constructor
        //of XmlWriterTraceListener
        private void createNewFileStream() {
            if (mExistingNumberedFilePathQueue == null) {
                retrieveExistingNumberedFilePaths();
            }
            Int32 nextFileNumber = 0;
            // When the highest number is Int32.MaxValue, numbering restarts at 0 and that file is
            // created with FileMode.Create, overwriting any earlier file 0.
            if(mExistingGreatestFileNum != Int32.MaxValue) {
                nextFileNumber = mExistingGreatestFileNum + 1;
            } //If MaxInt value, we wrap around and start overwriting lower file nums

            String nextFilePath = compileNumberedFilePath(nextFileNumber);

            FileStream oldStream = mCurrentFileStream;
            mCurrentFileStream = new FileStream(nextFilePath, FileMode.Create); 

            mExistingNumberedFilePathQueue.Enqueue(nextFilePath);
            mExistingGreatestFileNum = nextFileNumber;

            TextWriter oldWriter = Writer;
            // The new writer keeps the old encoding so every rolled file uses the same encoding as
            // the first.
            Writer = new StreamWriter(mCurrentFileStream, oldWriter.Encoding);
            oldWriter.Close();

            if (oldStream != null) {
                oldStream.Close();
            }

            // Oldest files are deleted first, since the queue is in ascending number order, until
            // at most MaxFileCount remain. After a wrap to 0, every earlier file is removed so
            // only the new file 0 is left; the delete never targets the file just opened because
            // it sits last in the queue.
            while ((mExistingNumberedFilePathQueue.Count > MaxFileCount) || (nextFileNumber == 0 && mExistingNumberedFilePathQueue.Count > 1)) {
                try{
                    // A file that cannot be deleted is still dequeued and so no longer counted
                    // against the quota.
                    File.Delete(mExistingNumberedFilePathQueue.Dequeue());
                } catch (Exception){}
            }
        }

        //The filepaths that are stored in mExistingNumberedFilePathQueue
        //query the file system before any writes, so we don't have to keep
        //an in-memory registry of all created file paths
        private void retrieveExistingNumberedFilePaths() {
            SortedDictionary<Int32, String> existingNumberedFileDict = new SortedDictionary<Int32, String>();
            mExistingGreatestFileNum = -1;
            DirectoryInfo logDir = new DirectoryInfo(String.IsNullOrEmpty(mDirectoryPath) ? "." : mDirectoryPath);
            // The pattern "name.*ext" matches only this listener's files; any whose middle part
            // does not parse as a number is skipped below.
            FileInfo[] filesInLogDir = logDir.GetFiles(String.Format("{0}.*{1}", mFileNameWithoutExt, mFileExtension), SearchOption.TopDirectoryOnly);
            foreach (FileInfo existingLogFile in filesInLogDir) {
                Int32 extractedNum = -1;
                try {
                    String tailPart = existingLogFile.Name.Substring(mFileNameWithoutExt.Length + 1).Split('.')[0];
                    extractedNum = Int32.Parse(tailPart);
                } catch (Exception) {}//On failure extractedNum stays -1, so the check below will fail
                if (extractedNum >= 0) {
                    if (mExistingGreatestFileNum < extractedNum) {
                        mExistingGreatestFileNum = extractedNum;
                    }
                    // Each number appears once in the directory, so Add does not meet a duplicate
                    // key; the sorted dictionary gives ascending order, and the queue built from
                    // it keeps that order, oldest first.
                    existingNumberedFileDict.Add(extractedNum, existingLogFile.FullName);
                }
            }

            mExistingNumberedFilePathQueue = new Queue<String>(existingNumberedFileDict.Values);
        }

        private String compileNumberedFilePath(Int32 fileNum) {
            return Path.Combine(mDirectoryPath, String.Format("{0}.{1}{2}", mFileNameWithoutExt, fileNum, mFileExtension));
        }
    }
}
