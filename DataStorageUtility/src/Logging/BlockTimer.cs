/*
 * Marks the start and end of a code block in the log. Construct it at the top of a using block,
 * and disposing it writes the end line. One static logger, built from a log4net config file,
 * serves every instance. The debug flag cached with it gates both lines: the start is written at
 * info level and the end at debug level.
 */
using System;
using System.Reflection;

using Castle.Core.Logging;
using Castle.Services.Logging.Log4netIntegration;

namespace DataStorageUtility.Logging
{
	public class BlockTimer : IDisposable
    {
        private const string sLoggerName = "BlockTimer";
        private static string sConfigFileName;
        private static IExtendedLogger sLogger;
        private static bool sDebugEnabled;

        /// <summary>
        /// Builds a new shared logger from the given file and refreshes the cached debug flag.
        /// Every instance created or disposed afterwards uses it.
        /// </summary>
        public static void SetConfigFileName(string configFileName)
        {
            sConfigFileName = configFileName;
            ExtendedLog4netFactory factory = new ExtendedLog4netFactory(sConfigFileName);
            sLogger = factory.Create(sLoggerName);
            sDebugEnabled = sLogger.IsDebugEnabled;
        }
        static BlockTimer()
        {
            // Before any instance exists, the logger is built from log4Net.config.
            sConfigFileName = "log4Net.config";
            SetConfigFileName(sConfigFileName);
        }
        private string mMessage = string.Empty;

        public BlockTimer(string msg)
        {
            mMessage = msg;
            if (sDebugEnabled)
            {
                sLogger.InfoFormat("BlockStart: {0}", msg);
            }
        }
        /// <summary>
        /// The label is the declaring type's full name and the method name joined by a dot, for
        /// example MyNs.Foo and Bar give MyNs.Foo.Bar.
        /// </summary>
        public BlockTimer(MethodBase methodBase)
                :this (string.Format("{0}.{1}", methodBase.DeclaringType.FullName, methodBase.Name))
        { }

        #region Implementation of IDisposable
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && sDebugEnabled)
            {
                sLogger.DebugFormat("BlockEnd: {0}", mMessage);
            }
        }
        #endregion
    }
}
