/*
 * Offers static logging calls over a log4net logger built through the Castle integration. The
 * static constructor configures it from the default config file name, and SetConfigFileName can
 * rebuild it later. Before each build, a trimmed, path-derived ProcessLocation value is stored in
 * the global context properties. The enabled flags are cached at build time, so the log methods
 * test a field instead of asking the logger.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace DataStorageUtility.Logging
{
  public static class LogUtility
  {
    private const string sLoggerName = "LogUtility";
    private static string sConfigFileName = "log4Net.config";
    private static Castle.Core.Logging.IExtendedLogger sLogger;
    private static bool sDebugEnabled;
    private static bool sErrorEnabled;

    public static void SetConfigFileName(string configFileName)
    {
      sConfigFileName = configFileName;
      setProcessLocationProperty();

      Castle.Services.Logging.Log4netIntegration.ExtendedLog4netFactory logFactory = new Castle.Services.Logging.Log4netIntegration.ExtendedLog4netFactory(sConfigFileName);
      sLogger = logFactory.Create(sLoggerName);
      // logComment writes at Info level, so this flag caches IsInfoEnabled.
      sDebugEnabled = sLogger.IsInfoEnabled;
      sErrorEnabled = sLogger.IsErrorEnabled;
    }

    static LogUtility()
    {
      SetConfigFileName(sConfigFileName);
    }

    public static void logComment(string msg)
    {
      if (sDebugEnabled)
      {
        sLogger.InfoFormat("Comment: {0}", msg);
      }
    }

    public static void logException(Exception ex)
    {
      if (sErrorEnabled && null != ex)
      {
        StringBuilder sb = new StringBuilder("Exception: ");
        Exception curEx;

        // Walks the InnerException chain. For example, an outer InvalidOperationException wrapping
        // an IOException gives "Exception: (InvalidOperationException, m1)(IOException, m2)", with
        // newlines in each message turned into spaces.
        for (curEx = ex; null != curEx; curEx = curEx.InnerException)
        {
          sb.AppendFormat("({0}, {1})", curEx.GetType().Name, curEx.Message.Replace(Environment.NewLine, " "));
        }
        sb.Append(" StackTrace: ");
        // Environment.StackTrace is the stack of this logging call, not the exception's own trace.
        // Each frame is bracketed so the entry stays on one line.
        string[] stack = Environment.StackTrace.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string stackLine in stack)
        {
          sb.AppendFormat("[{0}]", stackLine);
        }
        sLogger.Error(sb.ToString());
      }
    }

    public static string logSessionTokenInfo(string stringContainingSessionTokenInfo, string callerAPINameToLog)
    {
      char[] separator = { '|' };
      string[] parts = stringContainingSessionTokenInfo.Split(separator);

      // Everything after the first '|' is joined without separators and logged. For example,
      // "tok|ab|cd" logs caller + "abcd" and returns "tok", while text with no '|' logs nothing
      // and is returned whole.
      if (1 < parts.Length)
      {
        string sessionInfo = string.Empty;
        for (int index = 1;  index < parts.Length; index++)
        {
          sessionInfo += parts[index];
        }
        logComment(callerAPINameToLog + sessionInfo);
      }
      return parts[0];     
    }

    private static void setProcessLocationProperty()
    {
      string fullName = Process.GetCurrentProcess().MainModule.FileName;
      string path = Path.GetDirectoryName(fullName);
      string processLocation = path.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
      string moduleName = "RevitServerTool[]";

      // remove left-most part if necessary because of limit on number of bytes logger can deal with
      int length = processLocation.Length + moduleName.Length;
      // Trims from the left so that the location plus the module string fits this limit. For
      // example, a 250-character location plus the 17-character module string gives 267, so
      // Substring(25) keeps 225 characters.
      int maxLength = 242;

      if (length > maxLength)
      {
        processLocation = processLocation.Substring(length - maxLength);
      }

      // add the key/value to the shared process logging context properties
      Castle.Services.Logging.Log4netIntegration.GlobalContextProperties properties = new Castle.Services.Logging.Log4netIntegration.GlobalContextProperties();
      properties["ProcessLocation"] = processLocation;
    }
  }
}
