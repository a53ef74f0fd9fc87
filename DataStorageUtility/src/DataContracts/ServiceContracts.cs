/*
 * Declares the WCF contracts a client uses to reach the storage services. IDataService covers a
 * model's files, existence checks, data locks and format version, and ILocalService answers
 * questions about a local server itself. Model operations take a ServiceModelSessionToken naming
 * the model path, while server-wide ones take the plain ServiceSessionToken. Each FaultContract
 * lists a detail type the operation may return as FaultException<T>; a fault with any other detail
 * reaches the client only as a plain FaultException.
 */
using System;
using System.Collections;
using System.IO;
using System.ServiceModel;

using DataStorage.Locks;
using DataStorageDataContract;

namespace DataStorage.Data.ServiceContracts
{
  /// <summary>
  /// The data service of a central server, also reached through a local server's relay.
  /// </summary>
  [ServiceContract]
  public interface IDataService
  {
    [OperationContract]
    FileDownloadMessageStream DownloadFile(FileDownloadMessage request);

    /// <summary>
    /// The status is the return value, and the file list comes back through the out parameter,
    /// which WCF sends as an extra part of the reply body.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(DataStorageModelMissingFault))]
    ValidationStatus GetListOfModelDataFilesWithoutLocking_2012(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles);

    [OperationContract]
    bool ModelExists(ServiceModelSessionToken sessionToken);

    /// <summary>
    /// Takes the base token plus a separate folder path, and declares ArgumentFault as its only
    /// typed fault.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(ArgumentFault))]
    bool FolderExists(ServiceSessionToken sessionToken, string strFolderPath);

    [OperationContract]
    bool IsValidServerModelPath(ServiceModelSessionToken sessionToken);

    /// <summary>
    /// Of the lock operations only LockData declares AdminLockBusyOnModelFault and
    /// DataLockBusyFault, so a busy lock reaches the client as one of these typed faults here and
    /// not from UnlockData or IsDataLocked.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(AdminLockDBFault))]
    [FaultContract(typeof(AdminLockDBMissingFault))]
    [FaultContract(typeof(AdminLockDBCorruptedFault))]
    [FaultContract(typeof(AdminLockDBContentionFault))]
    [FaultContract(typeof(AdminLockBusyOnModelFault))]
    [FaultContract(typeof(DataLockFault))]
    [FaultContract(typeof(DataLockMissingFault))]
    [FaultContract(typeof(DataLockCorruptedFault))]
    [FaultContract(typeof(DataLockContentionFault))]
    [FaultContract(typeof(DataLockBusyFault))]
    [FaultContract(typeof(DataStorageModelMissingFault))]
    LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, bool bLockData);

    [OperationContract]
    [FaultContract(typeof(AdminLockDBFault))]
    [FaultContract(typeof(DataLockFault))]
    [FaultContract(typeof(DataLockMissingFault))]
    [FaultContract(typeof(DataLockCorruptedFault))]
    [FaultContract(typeof(DataLockContentionFault))]
    [FaultContract(typeof(DataStorageModelMissingFault))]
    LockStatus UnlockData(ServiceModelSessionToken sessionToken);

    [OperationContract]
    [FaultContract(typeof(AdminLockDBFault))]
    [FaultContract(typeof(DataLockFault))]
    [FaultContract(typeof(DataLockContentionFault))]
    bool IsDataLocked(ServiceModelSessionToken sessionToken);

    /// <summary>
    /// Unlike the other operations it takes and returns message contracts, so the token and the two
    /// flags travel as the message bodies themselves rather than as wrapped parameters.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(AdminLockDBFault))]
    IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminMessage request);

    [OperationContract]
    bool IsServiceAlive(ServiceSessionToken sessionToken);

    [OperationContract]
    int GetMaxModelPathLength(ServiceSessionToken sessionToken);

    [OperationContract]
    [FaultContract(typeof(DataStorageModelMissingFault))]
    DataFormatVersion ModelDataFormatVersion_2012(ServiceModelSessionToken sessionToken);
  }

  /// <summary>
  /// Asks for one file: its path on the server, then '|' and the session token.
  /// </summary>
  [MessageContract]
  public class FileDownloadMessage
  {
    public FileDownloadMessage()
    {
    }

    public FileDownloadMessage(string sourceFile)
    {
      SourceFile = sourceFile;
    }

    [MessageBodyMember]
    public string SourceFile;
  }

  /// <summary>
  /// The file's content as the whole streamed body; disposing it closes the stream.
  /// </summary>
  [MessageContract]
  public class FileDownloadMessageStream : IDisposable
  {
    [MessageBodyMember]
    public Stream Stream;

    /// <summary>
    /// Clearing the field after disposing makes a second Dispose do nothing.
    /// </summary>
    public void Dispose()
    {
      if (Stream != null)
      {
        Stream.Dispose();
        Stream = null;
      }
    }
  }
}

namespace DataStorage.Local.ServiceContracts
{
  /// <summary>
  /// The local server's own service.
  /// </summary>
  [ServiceContract]
  public interface ILocalService
  {
    /// <summary>
    /// These operations take no session token, unlike those of IDataService.
    /// </summary>
    [OperationContract]
    bool IsCentralServer();

    [OperationContract]
    string GetCentralServerName();

    [OperationContract]
    bool IsServiceAlive();
  }
}
