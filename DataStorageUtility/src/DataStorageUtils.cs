using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Data.SQLite;

using DataStorageDataContract;
using DataStorageUtility.Settings;
using DataStorageUtility.Logging;
using DataStorageUtility.ModelStorage;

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
        new Uri(uriStr);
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
      if (isPrimaryIPv6Address(host) && !host.StartsWith("[")) 
        host = "[" + host + "]";

      // Add the scheme to the host string
      return scheme.Trim() + host;
    }

    /// <summary>
    /// True for an IPv6 address such as "::1" (bracketed or not); false for host names and IPv4
    /// addresses.
    /// </summary>
    public static bool isPrimaryIPv6Address(string host)
    {
      IPAddress address;
      return IPAddress.TryParse(host, out address) && address.AddressFamily == AddressFamily.InterNetworkV6;
    }

    /// <summary>
    /// The per-user environment variable that names the client's local server.
    /// </summary>
    public const string RevitLocalServerEnvironmentVariable = "DATASTORAGE_LOCAL_SERVER";

    public static void LogMessage(string strMessage)
    {
      LogUtility.logComment(strMessage);
    }

    public static void LogMessage(Exception e)
    {
      LogUtility.logException(e);
    }

    #region Model storage layout

    public static string modelDataFolderName()
    {
      return "Data";
    }

    public static string modelPermissionsFolderName()
    {
      return "Permissions";
    }

    public static string usersRootFolderNameForTransactionalSafety()
    {
      return "UserContent";
    }

    /// <summary>
    /// The folder of a model: its path, taken as given, under the default storage path.
    /// </summary>
    public static string getModelStoragePathUsingModelPath(string strModelPath)
    {
      DataStorageServiceSettings settings = new DataStorageServiceSettings();
      return Path.Combine(settings.DefaultStoragePath, strModelPath);
    }

    public static string getModelDataPathUsingModelStoragePath(string strModelStoragePath)
    {
      return Path.Combine(strModelStoragePath, modelDataFolderName());
    }

    public static string getModelDataPathUsingModelPath(string strModelPath)
    {
      return getModelDataPathUsingModelStoragePath(getModelStoragePathUsingModelPath(strModelPath));
    }

    public static string getModelPermissionsPathUsingModelPath(string strModelPath)
    {
      return Path.Combine(getModelStoragePathUsingModelPath(strModelPath), modelPermissionsFolderName());
    }

    public static string getModelIdentificationFilePathUsingModelStoragePath(string strModelStoragePath)
    {
      return Path.Combine(strModelStoragePath, "ModelIdentification.xml");
    }

    /// <summary>
    /// File name of the model history database, which lives in the model's data folder.
    /// </summary>
    public static string ModelDatabaseName()
    {
      return "ModelHistory.db3";
    }

    public static void CreateSQLiteFile(string strDatabasePath)
    {
      SQLiteConnection.CreateFile(strDatabasePath);
    }

    /// <summary>
    /// Bytes of all files below the directory.
    /// </summary>
    public static long DirectorySize(DirectoryInfo directory)
    {
      return directory.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
    }

    /// <summary>
    /// Bytes of the model itself: its data folder.
    /// </summary>
    public static long ModelSize(string strModelStoragePath)
    {
      DirectoryInfo dataFolder = new DirectoryInfo(getModelDataPathUsingModelStoragePath(strModelStoragePath));
      return dataFolder.Exists ? DirectorySize(dataFolder) : 0;
    }

    #endregion

    #region Files and folders

    /// <summary>
    /// Opens an existing file, read-only and shared for reading, or read-write and unshared. While
    /// another process holds the file, retries 20 times 100 ms apart, then returns null; a missing
    /// file throws at once.
    /// </summary>
    public static FileStream openFileWithRetry(string strFilePath, bool bReadOnly)
    {
      for (int attempt = 0; attempt < 20; attempt++)
      {
        try
        {
          if (bReadOnly)
            return new FileStream(strFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
          return new FileStream(strFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (FileNotFoundException)
        {
          throw;
        }
        catch (DirectoryNotFoundException)
        {
          throw;
        }
        catch (IOException e)
        {
          LogMessage("Retrying to open " + strFilePath + ": " + e.Message);
          Thread.Sleep(100);
        }
      }
      return null;
    }

    /// <summary>
    /// Deletes a file, retrying nRetryCount times nWaitMilliseconds apart; the last failure throws.
    /// </summary>
    public static void deleteFileWithRetry(string strFilePath, int nRetryCount, int nWaitMilliseconds)
    {
      for (int attempt = 0; ; attempt++)
      {
        try
        {
          File.Delete(strFilePath);
          return;
        }
        catch (Exception e)
        {
          if (attempt >= nRetryCount || !(e is IOException || e is UnauthorizedAccessException))
            throw;
          Thread.Sleep(nWaitMilliseconds);
        }
      }
    }

    /// <summary>
    /// Destroy a directory, with contents, and recreate it if desired
    /// </summary>
    /// <param name="strFolderPath">Folder to dump, and possibly recreate</param>
    /// <param name="bRecreate">If false, this function will dump entire folder</param>
    /// <returns>True for success</returns>
    public static bool dumpFolder(string strFolderPath, bool bRecreate)
    {
      // Makes up to 10 attempts with a one-second pause after each failure. After the first
      // successful delete, retryCount is reset to 0, so recreation gets a fresh 10 attempts.
      int maxRetry = 10;
      int retryCount = 0;

      bool recreated = false;
      while (retryCount < maxRetry)
      {

        try
        {
          System.IO.Directory.Delete(strFolderPath, true);
          LogMessage("Dumped directory: " + strFolderPath + " and its contents.");

          if(bRecreate)
          {
            if (!recreated)
            {
              retryCount = 0;
              recreated = true;
            }
            // Loops until the folder is visible. A delete that has not fully completed
            // can make a newly created folder disappear.
            do
            {
              System.IO.Directory.CreateDirectory(strFolderPath);
            } while (!System.IO.Directory.Exists(strFolderPath));

            LogMessage("Recreated directory: " + strFolderPath);
          }

          return true;
        }
        catch (Exception e)
        {
          // A failure after the delete has succeeded is logged as a recreation failure,
          // and the next attempt deletes again.
          if (recreated)
          {
            LogMessage("Was unable to recreate directory: " + strFolderPath + " . Retry count: " + ++retryCount);
          }
          else
          {
            LogMessage("Was unable to dump directory: " + strFolderPath + " and its contents. Retry count: " + ++retryCount);
          }
          LogMessage(e.Message);
          System.Threading.Thread.Sleep(1000);
        }
      }

      return false;
    }

    /// <summary>
    /// A named mutex shared by every process; null when the name cannot be used.
    /// </summary>
    public static Mutex getMutexWithGivenName(string strMutexName)
    {
      try
      {
        return new Mutex(false, strMutexName);
      }
      catch (Exception e)
      {
        LogMessage(e);
        return null;
      }
    }

    /// <summary>
    /// Writes the compound model file at strRvtFilePath from the latest stream files of a model
    /// data folder. An existing file is replaced only when bOverwrite is set; otherwise, or when
    /// the folder lacks streams, returns false.
    /// </summary>
    public static bool generateRvtFileFromModelDataFolder(string strModelDataFolder, DataStorage.Data.DataFormatVersion dataFormatVersion, string strRvtFilePath, bool bOverwrite)
    {
      if (File.Exists(strRvtFilePath))
      {
        if (!bOverwrite)
          return false;
        File.Delete(strRvtFilePath);
      }

      IDictionary<string, string> nonElemDataFiles = new Dictionary<string, string>();
      IDictionary<int, string> elemDataFiles = new Dictionary<int, string>();
      ModelDataVersionManager versionManager = new ModelDataVersionManager(strModelDataFolder, dataFormatVersion);
      if (!versionManager.GetLatestStreamFiles(ref nonElemDataFiles, ref elemDataFiles))
        return false;

      return RvtFile.GenerateRvtFileFromModelFolder(nonElemDataFiles, elemDataFiles, dataFormatVersion, strRvtFilePath);
    }

    #endregion

    #region Service bindings and proxies

    public const string BindingNameTcpStreaming = "TcpStreaming";
    public const string BindingNameFastResponse = "FastResponse";
    public const string BindingNameTcpNonStreaming = "TcpNonStreaming";

    /// <summary>
    /// Streamed transfers with no size limit, for files and data.
    /// </summary>
    public static NetTcpBinding GetTcpStreamingBinding()
    {
      NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
      binding.Name = BindingNameTcpStreaming;
      binding.TransferMode = TransferMode.Streamed;
      binding.MaxReceivedMessageSize = long.MaxValue;
      binding.SendTimeout = TimeSpan.FromMinutes(30);
      binding.ReceiveTimeout = TimeSpan.FromMinutes(30);
      return binding;
    }

    /// <summary>
    /// Buffered calls that give up quickly, for short questions such as whether a server is alive.
    /// </summary>
    public static NetTcpBinding GetTcpFastResponseBinding()
    {
      NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
      binding.Name = BindingNameFastResponse;
      binding.OpenTimeout = TimeSpan.FromSeconds(10);
      binding.SendTimeout = TimeSpan.FromSeconds(20);
      return binding;
    }

    /// <summary>
    /// Buffered calls that may carry large messages.
    /// </summary>
    public static NetTcpBinding GetTcpNonStreamingBinding()
    {
      NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
      binding.Name = BindingNameTcpNonStreaming;
      binding.MaxReceivedMessageSize = int.MaxValue;
      binding.MaxBufferSize = int.MaxValue;
      binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
      return binding;
    }

    /// <summary>
    /// Closes the channel, or aborts it when it is faulted or the close fails, and nulls the
    /// reference.
    /// </summary>
    public static void CloseProxy(ref IClientChannel proxy)
    {
      if (proxy == null)
        return;

      try
      {
        if (proxy.State == CommunicationState.Faulted)
          proxy.Abort();
        else
          proxy.Close();
      }
      catch (Exception)
      {
        proxy.Abort();
      }
      proxy = null;
    }

    #endregion
  }
}
