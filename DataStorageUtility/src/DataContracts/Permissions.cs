using System;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  /// <summary>
  /// The permission files of a model; Attribute and Participant are the first and the last kind.
  /// </summary>
  public enum PermissionType
  {
    UserPermission = 0,
    ElementPermission,
    WorksetPermission,
    RequestQueue,
    Attribute = UserPermission,
    Participant = RequestQueue
  }

  public enum PermissionsFormatVersion
  {
    PermissionsFormatVersionFor2011 = 0
  }

  [DataContract]
  public class GUIDValue
  {
    public GUIDValue(Guid guid)
    {
      GUID = guid;
    }

    [DataMember]
    public Guid GUID { get; private set; }
  }

  /// <summary>
  /// Identity of a model's permissions; models of 2011 all share the empty identity.
  /// </summary>
  [DataContract]
  public class PermissionsIdentity
  {
    public PermissionsIdentity(GUIDValue identityGUID)
    {
      IdentityGUID = identityGUID;
    }

    [DataMember]
    public GUIDValue IdentityGUID { get; private set; }

    public static PermissionsIdentity NewPermissionsIdentity
    {
      get { return new PermissionsIdentity(new GUIDValue(Guid.NewGuid())); }
    }

    public static PermissionsIdentity PermissionsIdentityFor2011
    {
      get { return new PermissionsIdentity(new GUIDValue(Guid.Empty)); }
    }
  }
}
