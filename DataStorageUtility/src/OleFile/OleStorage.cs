/*
 * Wraps COM structured storage. An OleStorage owns one IStorage plus the sub-storages and streams
 * created or opened through it, so disposing it releases the whole tree beneath it. OleRootStorage
 * creates or opens a compound file on disk through the Stg*Ex functions in Win32APIs, and Close
 * optionally commits before releasing it. Where a catch is present, a COMException from a storage
 * call is rethrown as OleCOMException carrying the name of the storage or stream involved, and
 * other exceptions pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

namespace DataStorageUtility.OleFile
{
    public class OleStorage : IDisposable
    {
        private IStorage mCOMStorage;
        /// <summary>
        /// The setter disposes first. That releases the current COM object and every tracked child
        /// before the new one is stored, so a reassignment does not keep the old tree alive.
        /// </summary>
        protected IStorage COMStorage
        {
            get
            {
                return mCOMStorage;
            }
            set
            {
                Dispose(true);
                mCOMStorage = value;
            }
        }
        protected string mStorageName = string.Empty;
        
        /// <summary>
        /// Children opened or created here are owned by this storage and released by its Dispose.
        /// </summary>
        private List<OleStorage> mSubStorages = new List<OleStorage>();
        private List<OleStream> mStreams = new List<OleStream>();
        public OleStorage() : base() { }
        /// <summary>
        /// Takes ownership of an existing IStorage. Dispose later releases it.
        /// </summary>
        protected OleStorage(IStorage storage, string name)
            : this()
        {
            mStorageName = name;
            mCOMStorage = storage;
        }
        
        public OleStorage CreateSubStorage(string subStorageName)
        {
            StorageMode mode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return CreateSubStorage(subStorageName, mode);
        }
        /// <summary>
        /// Returns null when this storage holds no COM object, either never opened or already
        /// disposed. Each call tracks a new child.
        /// </summary>
        public OleStorage CreateSubStorage(string subStorageName, StorageMode grfMode)
        {
            if (COMStorage == null)
                return null;
            IStorage newSubStorage = null;
            try
            {
                COMStorage.CreateStorage(
                                subStorageName,
                                (uint)grfMode,
                                0, 0,
                                out newSubStorage);
            }
            catch (COMException ex)
            {
                throw new Exceptions.OleCOMException(subStorageName, ex);
            }
            catch (Exception )
            {
                throw;
            }

            OleStorage subStorage = new OleStorage(newSubStorage, subStorageName);
            mSubStorages.Add(subStorage);
            return subStorage;
        }

        /// <summary>
        /// A sub-storage already open under the same name is returned as is, whatever mode is
        /// requested; one that was disposed is opened again.
        /// </summary>
        public OleStorage OpenSubStorage(string storageName, StorageMode grfMode)
        {
            OleStorage subStorage = FindSubStorage(storageName);
            if (subStorage != null)
                return subStorage;

            IStorage iStorage = null;
            try
            {
                COMStorage.OpenStorage(
                            storageName,
                            null,
                            (uint)grfMode,
                            IntPtr.Zero,
                            0,
                            out iStorage);
            }
            catch (COMException ex)
            {
                throw new Exceptions.OleCOMException(storageName, ex);
            }
            if (iStorage == null)
                subStorage = null;
            else
            {
                subStorage = new OleStorage(iStorage, storageName);
                mSubStorages.Add(subStorage);
            }
            return subStorage;
        }
        /// <summary>
        /// Names must match exactly. Entries whose COM object was already released are skipped,
        /// which is how a disposed sub-storage gets reopened.
        /// </summary>
        private OleStorage FindSubStorage(string storageName)
        {
            foreach (OleStorage subStorage in mSubStorages)
            {
                if (storageName == subStorage.mStorageName && subStorage.mCOMStorage != null)
                    return subStorage;
            }
            return null;
        }
        public OleStream CreateStream(string streamName)
        {
            StorageMode mode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return CreateStream(streamName, mode);
        }
        public OleStream CreateStream(string streamName, StorageMode grfMode)
        {
            IStream iStream = null;

            try
            {
                COMStorage.CreateStream(
                                streamName,
                                (uint)grfMode,
                                0, 0,
                                out iStream);
            }
            catch (COMException ex)
            {
                throw new Exceptions.OleCOMException(streamName, ex);
            }
            catch (Exception )
            {
                throw;
            }

            OleStream stream = new OleStream(iStream, streamName);
            mStreams.Add(stream);
            return stream;
        }

        /// <summary>
        /// A stream already tracked under this name is returned as is, whatever mode is asked for.
        /// </summary>
        public OleStream OpenStream(string streamName, StorageMode grfMode)
        {
            OleStream stream = FindStream(streamName);
            if (stream != null)
                return stream;
            IStream comStream;
            try
            {
                COMStorage.OpenStream(
                                streamName,
                                IntPtr.Zero,
                                (uint)grfMode,
                                0, out comStream);
            }
            catch (COMException ex)
            {
                throw new Exceptions.OleCOMException(streamName, ex);
            }

            if (COMStorage == null)
                stream = null;
            else
            {
                stream = new OleStream(comStream, streamName);
                mStreams.Add(stream);
            }
            return stream;
        }
        private OleStream FindStream(string streamName)
        {
            foreach(OleStream stream in mStreams)
            {
                if (stream.StreamName == streamName)
                    return stream;
            }
            return null;
        }
        public OleStream ImportStream(string streamName, string strStreamFilePath)
        {
            StorageMode mode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return ImportStream(streamName, strStreamFilePath, mode);
        }
        /// <summary>
        /// The stream is created and tracked before the path is checked. A null path therefore
        /// throws after the stream exists, and Dispose later releases that stream.
        /// </summary>
        public OleStream ImportStream(string streamName, string strStreamFilePath, StorageMode grfMode)
        {
            OleStream stream = CreateStream(streamName, grfMode);
            if (strStreamFilePath == null)
                throw new ArgumentNullException();
            stream.Import(strStreamFilePath);
            return stream;
        }
        /// <summary>
        /// With STGC_ONLYIFCURRENT, the commit fails if another opener committed changes since this
        /// one opened the storage. Nothing happens when no COM storage is held.
        /// </summary>
        public void Commit()
        {
            if (COMStorage != null)
            {
                try
                {
                    COMStorage.Commit((uint)STGC.STGC_ONLYIFCURRENT);
                }
                catch (COMException ex)
                {
                    throw new Exceptions.OleCOMException(mStorageName, ex);
                }
                catch (Exception )
                {
                    throw;
                }
            }
        }

        #region Implementation of IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Children are released before this storage's own COM object, and the field is nulled so a
        /// repeated call does nothing more. The child lists are cleared only when disposing is
        /// true, so a false call leaves released children listed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            foreach (OleStorage subStorage in mSubStorages)
                subStorage.Dispose(disposing);
            foreach (OleStream stream in mStreams)
                stream.Dispose(disposing);

            if (mCOMStorage != null)
            {
                Marshal.ReleaseComObject(mCOMStorage);
                mCOMStorage = null;
            }

            if (disposing)
            {
                mSubStorages.Clear();
                mStreams.Clear();
            }
        }
        #endregion
    }

    public class OleRootStorage : OleStorage
    {
        public string StoragePath
        {
            get
            {
                return mStoragePath;
            }
        }
        private string mStoragePath = string.Empty;
        public OleRootStorage() : base() { }
        
        /// <summary>
        /// The interface ID of COM IStorage, asked for from StgCreateStorageEx and
        /// StgOpenStorageEx.
        /// </summary>
        public static readonly Guid IID_IStorage = new Guid("0000000B-0000-0000-C000-000000000046");

        public bool Create(string filePath)
        {
            StorageMode mode = StorageMode.Write | StorageMode.ShareExclusive | StorageMode.Create;
            return Create(filePath, mode);
        }
        /// <summary>
        /// Releases anything already held, creates a missing parent folder, then creates the file
        /// as a docfile. A failing HRESULT throws OleCOMException. A null result, or one that is
        /// not an IStorage, returns false with the path cleared.
        /// </summary>
        public bool Create(string filePath, StorageMode grfMode)
        {
            Dispose(true); // release COM resource

            // ensure the directory existing; a bare file name has none to create.
            string directory = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            mStoragePath = filePath;
            object iStorage;
            // The API takes the interface ID by ref, and a static readonly field cannot be passed
            // that way, so a local copy is used.
            Guid iid_IStorage = new Guid(IID_IStorage.ToByteArray());
            uint errorCode = Win32APIs.StgCreateStorageEx(StoragePath,
                            (int)grfMode,
                            (int)STGFMT.STGFMT_DOCFILE,
                            0, IntPtr.Zero, IntPtr.Zero, ref iid_IStorage, out iStorage);
            if (errorCode != Win32APIs.S_OK)
            {
                throw new DataStorageUtility.Exceptions.OleCOMException(filePath, new System.Runtime.InteropServices.COMException("Failed to create ole file.", (int)errorCode));
            }

            if (iStorage == null)
            {
                mStoragePath = string.Empty;
                return false;
            }
            // Assigning through the property runs Dispose once more, which finds nothing left to
            // release.
            COMStorage = iStorage as IStorage;
            if (COMStorage == null)
            {
                Marshal.ReleaseComObject(iStorage);
                mStoragePath = string.Empty;
                return false;
            }

            // The file path becomes the storage name, so errors from Commit report the file.
            mStorageName = filePath;
            return true;
        }

        /// <summary>
        /// Unlike Create, the mode is taken as a raw int and no folder is created. A missing file
        /// surfaces as the failing HRESULT.
        /// </summary>
        public bool Open(string filePath, int grfMode)
        {
            this.Dispose(true); // release COM resource

            mStoragePath = filePath;
            object iStorage;
            Guid iid_IStorage = new Guid(IID_IStorage.ToByteArray());
            uint errorCode = Win32APIs.StgOpenStorageEx(StoragePath,
                            grfMode, (int)STGFMT.STGFMT_DOCFILE,
                            0, IntPtr.Zero, IntPtr.Zero, ref iid_IStorage, out iStorage);
            if (errorCode != Win32APIs.S_OK)
            {
                throw new DataStorageUtility.Exceptions.OleCOMException(filePath, new System.Runtime.InteropServices.COMException("Failed to open ole file.", (int)errorCode));
            }
            if (iStorage == null)
            {
                mStoragePath = string.Empty;
                return false;
            }
            COMStorage = iStorage as IStorage;
            if (COMStorage == null)
            {
                Marshal.ReleaseComObject(iStorage);
                mStoragePath = string.Empty;
                return false;
            }
            mStorageName = filePath;
            return true;
        }

        /// <summary>
        /// If Commit throws, the path is kept and nothing is released until Dispose is called.
        /// </summary>
        public void Close(bool isSave)
        {
            if (isSave)
            {
                Commit();
            }
            mStoragePath = string.Empty;
            this.Dispose(true); // release COM resource
        }
    }
}
