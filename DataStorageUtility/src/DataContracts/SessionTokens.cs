using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace DataStorageDataContract
{
  /// <summary>
  /// Identifies the user, machine and operation behind a service call; a model token may stand
  /// where this is declared.
  /// </summary>
  [DataContract]
  [KnownType(typeof(ServiceModelSessionToken))]
  public class ServiceSessionToken
  {
    private const char sSeparator = ';';

    public ServiceSessionToken(string userName, string clientMachineName, string operationGUID)
    {
      UserName = userName;
      ClientMachineName = clientMachineName;
      OperationGUID = operationGUID;
    }

    [DataMember]
    public string UserName { get; private set; }

    [DataMember]
    public string ClientMachineName { get; private set; }

    [DataMember]
    public string OperationGUID { get; private set; }

    /// <summary>
    /// "operation;machine;user", with the user name last so that it may hold any character; it
    /// holds no '|', which separates a file path from the token in download requests.
    /// </summary>
    public override string ToString()
    {
      return OperationGUID + sSeparator + ClientMachineName + sSeparator + UserName;
    }

    /// <summary>
    /// Reads the user name back from a string that ToString wrote; null when it has no user part.
    /// </summary>
    public static string UserNameFromContentString(string strContent)
    {
      if (string.IsNullOrEmpty(strContent))
        return null;

      string[] parts = strContent.Split(new char[] { sSeparator }, 3);
      return parts.Length == 3 ? parts[2] : null;
    }
  }

  /// <summary>
  /// Session token of a call about one model, named by its path under the storage root.
  /// </summary>
  [DataContract]
  public class ServiceModelSessionToken : ServiceSessionToken
  {
    public ServiceModelSessionToken(string modelPath, string userName, string clientMachineName, string operationGUID)
      : base(userName, clientMachineName, operationGUID)
    {
      ModelPath = modelPath;
    }

    [DataMember]
    public string ModelPath { get; private set; }
  }

  /// <summary>
  /// Request to save a new model version.
  /// </summary>
  [MessageContract]
  public class SaveRequestMessage
  {
    [MessageBodyMember]
    public ServiceModelSessionToken SessionToken { get; set; }

    [MessageBodyMember]
    public bool FirstPassForCreateNewCentral { get; set; }
  }
}
