using System;
using System.IO;
using System.Linq;

using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Settings;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

namespace DataStorageUtility
{
  /// <summary>
  /// Utilities for Revit Services data storage services.
  /// </summary>
  public static class DataStorageUtils
  {
    /// <summary>
    /// The filename extension of compressed files.
    /// </summary>
    public static string CompressedFileExtension
    {
      get { return ".gz"; }
    }

    public static string elementPermissionsTempFilePrefix()
    {
      return "ElementPermissions";
    }
    
    /// <summary>
    /// Indicates whether a data storage service directory exists.
    /// </summary>
		/// <param name="sessionToken">The session token.</param>
    /// <param name="strFolderPath">server folder path</param>
    /// <returns>true if the specified data storage service directory exists, otherwise false.</returns>
	  public static bool folderExists(ServiceSessionToken sessionToken, string strFolderPath)
    {
      try
      {
        DataStorageServiceSettings settings = new DataStorageServiceSettings();
        // Repository paths use forward slashes; Path.Combine and Directory.Exists here expect
        // backslash separators.
        string directoryPath = strFolderPath.Replace('/', '\\');  // convert from repositories refer string path to filesystem path
        string foldername = Path.Combine(settings.DefaultStoragePath, directoryPath);
        // The storage root itself always counts as existing, even though Path.Combine of the root
        // with an empty path equals the root. Any other folder counts only if it exists and is not
        // a cached model folder.
        if ( String.Compare(settings.DefaultStoragePath, foldername, true) == 0 || (Directory.Exists(foldername) && !isModelFolder(foldername)) )
            return true;
      }
      catch (System.Exception)
      {
	      throw;  
      }

      return false;
    }
      
    /// <summary>
    /// Determines wherther a directory looks like a 
    /// Client side cache of a Revit model
    /// </summary>
    /// <param name="strDir"></param>
    /// <returns></returns>
    public static bool isModelFolder(string strDir)
    {
      // A cached model needs both a ".rvt" folder name and a Model.rvt file inside it; a plain
      // folder named "x.rvt" without that file is not treated as a model.
      if (Directory.Exists(strDir) &&
          Path.GetExtension(strDir).Equals(".rvt", StringComparison.InvariantCultureIgnoreCase))
      {
        string strCandidateModelRvt = Path.Combine(strDir, "Model.rvt");
        if (File.Exists(strCandidateModelRvt))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Determines whether the given string appears to be a valid Revit Server name
    /// </summary>
    /// <returns>Returns true if the host format appears to be a valid Revit server, returns false otherwise</returns>
    public static bool isWellFormedServerName(string host)
    {
      string uriStr = uriString("net.tcp://", host);

      try
      {
        // Only whether parsing throws matters; the parsed Uri is discarded. A host like "::1"
        // works because uriString brackets it first.
        Uri uri = new Uri(uriStr);
        return true;
      }
      catch (System.Exception)
      {
      }

      return false;
    }

    /// <summary>
    /// Constructs a URI string with IPv6 support
    /// </summary>
    /// <returns>Returns a URI string</returns>
    public static string uriString(string scheme, string host)
    {
      // Trimming before the IPv6 check keeps stray spaces from hiding an address or ending up in
      // the URI.
      host = host.Trim();

      // URIs require IPv6 address to be enclosed by [] - add them if necessary
      if (SharedUtils.isPrimaryIPv6Address(host) && !host.StartsWith("[")) 
        host = "[" + host + "]";

      // Add the scheme to the host string
      return scheme.Trim() + host;
    }
  }
}
