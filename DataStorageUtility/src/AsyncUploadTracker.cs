/*
 * Records pending uploads in a plain-text tracker file with one file name per line, so callers can
 * ask whether one upload or any upload is still pending. Each public operation opens the file
 * through DataStorageUtils.openFileWithRetry and keeps the stream, reader and writer in the
 * instance fields only for that call. Its finally block releases them through CloseStreams. Adding
 * an entry and logging an exception append a line, while removal reads every line, drops one and
 * rewrites the file from the start.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace DataStorageUtility
{
  public class AsyncUploadTracker : IDisposable
  {
    public AsyncUploadTracker(string trackerFilePath)
    {
       mTrackerFilePath = trackerFilePath;
    }

    /// <summary>
    /// The File.Exists guard means the overwriting StreamWriter only ever creates a new empty file,
    /// so existing entries are never lost here.
    /// </summary>
    private void CreateFileIfDoesNotExist()
    {
       if (!File.Exists(mTrackerFilePath))
       {
          using (StreamWriter writer = new StreamWriter(mTrackerFilePath, false))
          {
             writer.Close();
          }
       }
    }

    private List<string> ReadAll()
    {
       List<string> fileNames = new List<string>();
       // Reads from mFileStream, which the caller must have opened first; storing the reader in
       // mReader lets CloseStreams dispose it.
       mReader = new StreamReader(mFileStream);
       // Rewinding and discarding buffered data make the read start at the first byte, whatever
       // the stream position was.
       mReader.BaseStream.Seek(0, SeekOrigin.Begin);
       mReader.DiscardBufferedData();

       string line = mReader.ReadLine();
       // Reading stops at end of file or at the first empty line, so lines after a blank line are
       // not returned. Lines written by LogException come back like any other entry.
       while (!String.IsNullOrEmpty(line))
       {
          fileNames.Add(line);
          line = mReader.ReadLine();
       }

       return fileNames;
    }

    public void AddFileInfo(string fileName)
    {
       CreateFileIfDoesNotExist();

       try
       {
          // Within this class, false is passed for every open that writes and true for the read in
          // FileUploadStatus.
          mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, false);
          if (mFileStream == null)
          {
             throw new IOException("Unable to add entry to the tracker file for model: " + Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
          }

          mWriter = new StreamWriter(mFileStream);
          // Seeking to the end appends the name after existing entries. Duplicates are not
          // checked, so adding a name twice leaves two lines.
          mWriter.BaseStream.Seek(0, SeekOrigin.End);
          mWriter.WriteLine(fileName);
          mWriter.Flush();
       }
       catch (Exception ex)
       {
          // The failure is logged and rethrown, and the finally block still releases the streams.
          DataStorageUtils.LogMessage(ex);
          throw;
       }
       finally
       {
          CloseStreams();
       }
    }

    public void RemoveFileInfo(string fileName)
    {
       try
       {
          mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, false);
          if (mFileStream == null)
          {
             throw new IOException("Unable to add entry to the tracker file for model: " + Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
          }

          // Read first and remove the entry in the list    
          List<string> fileNames = ReadAll();
          // Matching is case-sensitive, and only the first matching line is removed, so a name
          // added twice keeps one entry after this call.
          int count = fileNames.Count;
          bool bFound = false;
          for (int indx = 0; indx < count; ++indx)
          {
             if (fileNames[indx].Equals(fileName))
             {
                fileNames.RemoveAt(indx);
                bFound = true;
                break;
             }
          }

          // An unknown name is logged here and then raised as InvalidDataException, which the
          // catch below swallows, so the caller sees no error.
          if (bFound == false)
          {
             InvalidDataException ex = new InvalidDataException("No entry for: " + fileName + " in tracker file for model: " + mTrackerFilePath);
             DataStorageUtils.LogMessage(ex);
             throw ex;
          }

          mWriter = new StreamWriter(mFileStream);
          // SetLength(0) empties the file before the remaining names are written. Without it, a
          // shorter list would leave the tail of the old contents behind.
          mWriter.BaseStream.SetLength(0);
          foreach (string name in fileNames)
          {
             mWriter.WriteLine(name);
          }
          mWriter.Flush();
       }
       catch (InvalidDataException)
       {
          // ignore if not found -> was deleted earlier
       }
       catch (FileNotFoundException)
       {
          // A tracker file that has disappeared is only logged and is not rethrown.
          DataStorageUtils.LogMessage("Tracker file was not found while trying to remove entry for: " + fileName);
       }
       catch (Exception ex)
       {
          DataStorageUtils.LogMessage(ex);
          throw;
       }
       finally
       {
          CloseStreams();
       }
    }

    public bool IsUploadInProgress(string fileName)
    {
       if (!File.Exists(mTrackerFilePath))
       {
          return false;
       }

       // FileUploadStatus returns null when the file vanishes between the Exists check and the
       // open, and that case counts as not in progress.
       List<string> fileNames = FileUploadStatus();
       if (fileNames == null)
       {
          return false;
       }

       foreach (string name in fileNames)
       {
          if (name.Equals(fileName))
          {
             return true;
          }
       }
       return false;
    }

    /// <summary>
    /// Builds a comma-joined list with a trailing comma. For example, entries a and b give "a,b,"
    /// and return true, while a missing or empty file gives an empty string and false.
    /// </summary>
    public bool IsAnyUploadInProgress(out string inProgressFiles)
    {
       inProgressFiles = string.Empty;

       if (!File.Exists(mTrackerFilePath))
       {
          return false;
       }

       List<string> fileNames = FileUploadStatus();
       if (fileNames == null || fileNames.Count <= 0)
       {
          return false;
       }

       foreach (string name in fileNames)
       {
          inProgressFiles += name + ",";
       }
       return true;
    }

    /// <summary>
    /// Returns the lines from ReadAll, or null if the file is not found; other failures are logged
    /// and rethrown.
    /// </summary>
    public List<string> FileUploadStatus()
    {
       try
       {
          mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, true);
          if (mFileStream == null)
          {
             throw new IOException("Unable to read the tracker file for model: " + Path.GetDirectoryName(mTrackerFilePath));
          }
          return ReadAll();
       }
       catch (FileNotFoundException)
       {
          DataStorageUtils.LogMessage("AsyncTracker file not found. Perhaps deleted during earlier queries");
          return null;
       }
       catch (Exception ex)
       {
          DataStorageUtils.LogMessage("ERROR during checking of async upload status in Commit Save: " + Path.GetFileName(mTrackerFilePath));
          DataStorageUtils.LogMessage(ex);
          throw;
       }
       finally
       {
          CloseStreams();
       }
    }

    public void Delete()
    {
       try
       {
          // Any exception from the retrying delete is logged and not rethrown.
          DataStorageUtils.deleteFileWithRetry(mTrackerFilePath, 20, 200);
       }
       catch (Exception ex)
       {
          // Tracker file should not hold up the deletion
          DataStorageUtils.LogMessage(ex);
          DataStorageUtils.LogMessage("Failed to delete tracker file: " + mTrackerFilePath);
       }
    }

    public void LogException(string fileName)
    {
       try
       {
          // Each exception line is prefixed with sExceptionDelimiter and appended like a name.
          // RemoveFileInfo for the file name does not remove it, so IsAnyUploadInProgress keeps
          // reporting it.
          string exceptionMsg = sExceptionDelimiter + "Exception during asycn upload for file: " + fileName;
          mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, false);
          if (mFileStream == null)
          {
             throw new IOException("Unable to log exception in the tracker file for model: " + Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
          }
          mWriter = new StreamWriter(mFileStream);
          mWriter.BaseStream.Seek(0, SeekOrigin.End);
          mWriter.WriteLine(exceptionMsg);
          mWriter.Flush();
       }
       catch (FileNotFoundException)
       {
          DataStorageUtils.LogMessage("Tracker file was not found while trying to log exception for: " + fileName);
       }
       catch (Exception ex)
       {
          DataStorageUtils.LogMessage(ex);
          throw;
       }
       finally
       {
          CloseStreams();
       }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the streams are released, and only on the Dispose() path, since the class has no
    /// finalizer.
    /// </summary>
    protected virtual void Dispose(bool bDisposing)
    {
       if (bDisposing)
       {
          CloseStreams();
       }
    }


    /// <summary>
    /// Disposes the writer (after flushing), then the reader, then the stream, and nulls each one,
    /// so a second call does nothing. A failure is logged and rethrown.
    /// </summary>
    public void CloseStreams()
    {
       try
       {
          if (mWriter != null)
          {
             mWriter.Flush();
             mWriter.Dispose();
             mWriter = null;
          }

          if (mReader != null)
          {
             mReader.Dispose();
             mReader = null;
          }

          if (mFileStream != null)
          {
             mFileStream.Close();
             mFileStream.Dispose();
             mFileStream = null;
          }
       }
       catch (Exception ex)
       {
          DataStorageUtils.LogMessage("Error manipulating asynchronous upload tracker file: " + mTrackerFilePath);
          DataStorageUtils.LogMessage(ex);
          throw;
       }
    }

    /// <summary>
    /// Set once by the constructor; the three stream fields are non-null only during a public call.
    /// </summary>
    private string             mTrackerFilePath;
    private FileStream         mFileStream;
    private StreamReader       mReader;
    private StreamWriter       mWriter;

    public static string sTrackerFileNameSuffix = "AsyncTracker.dat";
    public static string sExceptionDelimiter = "Exception|";
  }
}
