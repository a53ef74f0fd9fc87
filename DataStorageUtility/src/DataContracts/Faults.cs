using System.Runtime.Serialization;

namespace DataStorage.Locks
{
  // Fault details of the lock databases and of a missing model; each travels as FaultException<T>.

  [DataContract] public class AdminLockDBFault { }
  [DataContract] public class AdminLockDBMissingFault { }
  [DataContract] public class AdminLockDBCorruptedFault { }
  [DataContract] public class AdminLockDBContentionFault { }
  [DataContract] public class AdminLockBusyOnModelFault { }

  [DataContract] public class DataLockFault { }
  [DataContract] public class DataLockMissingFault { }
  [DataContract] public class DataLockCorruptedFault { }
  [DataContract] public class DataLockContentionFault { }
  [DataContract] public class DataLockBusyFault { }

  [DataContract] public class PermissionLockFault { }
  [DataContract] public class PermissionLockMissingFault { }
  [DataContract] public class PermissionLockCorruptedFault { }
  [DataContract] public class PermissionLockContentionFault { }
  [DataContract] public class PermissionLockBusyFault { }

  [DataContract] public class DataStorageModelMissingFault { }
}

namespace DataStorage.Local
{
  /// <summary>
  /// A local server that cannot reach its central server answers with a fault whose reason starts
  /// with this type's full name.
  /// </summary>
  [DataContract]
  public class CentralServerCommunicationFault
  {
  }
}
