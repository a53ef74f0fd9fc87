using System;
using System.Runtime.Serialization;
using System.ServiceModel;

using DataStorageDataContract;

namespace DataStorage.Data
{
  /// <summary>
  /// Format of a model's data. DataFormat_03 and dfvRevitServer name the one format whose
  /// non-element streams end at basicfileinfo.
  /// </summary>
  public enum DataFormatVersion
  {
    Unknown = 0,
    VersionUntagged = 1,
    DataFormatVersionFor2011 = 2,
    DataFormat_03 = 3,
    dfvRevitServer = DataFormat_03
  }

  /// <summary>
  /// Version of a stream or model: a major and a minor number, ordered major first.
  /// </summary>
  [DataContract]
  public class VersionNumber
  {
    public VersionNumber(int major)
      : this(major, 0)
    {
    }

    public VersionNumber(int major, int minor)
    {
      Major = major;
      Minor = minor;
    }

    [DataMember]
    public int Major { get; private set; }

    [DataMember]
    public int Minor { get; private set; }

    public long Version
    {
      get { return ((long)Major << 32) | (uint)Minor; }
    }

    public bool isValid()
    {
      return Major >= 0 && Minor >= 0;
    }

    public override string ToString()
    {
      return Major + "." + Minor;
    }
  }

  /// <summary>
  /// ValidationSuccess is not the default value, so a status not yet set never reads as success.
  /// </summary>
  public enum ValidationStatus
  {
    Invalid = 0,
    ValidationSuccess,
    Fail,
    FilesMissing,
    DataCorrupt,
    DataLocked
  }

  public enum LockStatus
  {
    NotSet = 0,
    Success,
    LockedLocal,
    Busy,
    ModelLockedBySomeoneElse,
    Unlocked,
    DatabaseUnLocked
  }

  /// <summary>
  /// Fault detail for an argument the service refuses.
  /// </summary>
  [DataContract]
  public class ArgumentFault
  {
  }

  [MessageContract]
  public class IsModelLockedByAdminMessage
  {
    [MessageBodyMember]
    public ServiceModelSessionToken sessionToken;
  }

  [MessageContract]
  public class IsModelLockedByAdminResponseMessage
  {
    [MessageBodyMember]
    public bool bModelLockedByAdmin;

    [MessageBodyMember]
    public bool bLockedForReadOnly;
  }

  [MessageContract]
  public class LatestModelVersionResponseMessage
  {
  }

  [MessageContract]
  public class GetSizeResponseMessage
  {
  }
}
