// Stand-in for Castle.Services.Logging.Log4netIntegration (package Castle.Core-log4net), which no
// registry here serves. It builds on Castle.Core's logging types and hands every entry on to log4net.
using System;
using System.IO;
using System.Reflection;
using Castle.Core.Logging;
using log4net;
using log4net.Config;
using Log4netLevel = log4net.Core.Level;

namespace Castle.Services.Logging.Log4netIntegration
{
    /// <summary>
    /// Configures log4net from the given file (a relative name is taken from the application's
    /// base folder) and creates loggers whose levels follow that configuration.
    /// </summary>
    public class ExtendedLog4netFactory : AbstractExtendedLoggerFactory
    {
        private static readonly Assembly sRepositoryAssembly = typeof(ExtendedLog4netFactory).Assembly;

        public ExtendedLog4netFactory(string configFile)
        {
            string path = Path.IsPathRooted(configFile) ? configFile : Path.Combine(AppContext.BaseDirectory, configFile);
            if (File.Exists(path))
            {
                XmlConfigurator.Configure(LogManager.GetRepository(sRepositoryAssembly), new FileInfo(path));
            }
        }

        public override IExtendedLogger Create(string name)
        {
            return new ExtendedLog4netLogger(LogManager.GetLogger(sRepositoryAssembly, name));
        }

        public override IExtendedLogger Create(string name, LoggerLevel level)
        {
            return new ExtendedLog4netLogger(LogManager.GetLogger(sRepositoryAssembly, name), level);
        }
    }

    /// <summary>
    /// Castle logger over a log4net logger; unless given, its level is log4net's effective level when
    /// created.
    /// </summary>
    public class ExtendedLog4netLogger : LevelFilteredLogger, IExtendedLogger
    {
        private readonly ILog mLog;

        public ExtendedLog4netLogger(ILog log)
            : this(log, LevelOf((log4net.Repository.Hierarchy.Logger)log.Logger))
        {
        }

        public ExtendedLog4netLogger(ILog log, LoggerLevel level)
            : base(log.Logger.Name, level)
        {
            mLog = log;
        }

        private static LoggerLevel LevelOf(log4net.Repository.Hierarchy.Logger logger)
        {
            Log4netLevel level = logger.EffectiveLevel;
            if (level == null || level >= Log4netLevel.Off) return LoggerLevel.Off;
            if (level >= Log4netLevel.Fatal) return LoggerLevel.Fatal;
            if (level >= Log4netLevel.Error) return LoggerLevel.Error;
            if (level >= Log4netLevel.Warn) return LoggerLevel.Warn;
            if (level >= Log4netLevel.Info) return LoggerLevel.Info;
            if (level >= Log4netLevel.Debug) return LoggerLevel.Debug;
            return LoggerLevel.Trace;
        }

        protected override void Log(LoggerLevel loggerLevel, string loggerName, string message, Exception exception)
        {
            Log4netLevel level = loggerLevel == LoggerLevel.Fatal ? Log4netLevel.Fatal
                : loggerLevel == LoggerLevel.Error ? Log4netLevel.Error
                : loggerLevel == LoggerLevel.Warn ? Log4netLevel.Warn
                : loggerLevel == LoggerLevel.Info ? Log4netLevel.Info
                : loggerLevel == LoggerLevel.Debug ? Log4netLevel.Debug
                : Log4netLevel.Trace;
            mLog.Logger.Log(typeof(ExtendedLog4netLogger), level, message, exception);
        }

        public override Castle.Core.Logging.ILogger CreateChildLogger(string loggerName)
        {
            return new ExtendedLog4netLogger(LogManager.GetLogger(mLog.Logger.Repository.Name, Name + "." + loggerName));
        }

        public IContextProperties ThreadProperties
        {
            get { return new ThreadContextProperties(); }
        }

        public IContextProperties GlobalProperties
        {
            get { throw new NotSupportedException(); }
        }

        public IContextStacks ThreadStacks
        {
            get { throw new NotSupportedException(); }
        }
    }

    /// <summary>
    /// log4net's global context properties, shared by every thread; layouts read them as
    /// %property{Name}.
    /// </summary>
    public class GlobalContextProperties : IContextProperties
    {
        public object this[string key]
        {
            get { return GlobalContext.Properties[key]; }
            set { GlobalContext.Properties[key] = value; }
        }
    }

    /// <summary>
    /// log4net's thread context properties, which layouts read as %property{Name}.
    /// </summary>
    public class ThreadContextProperties : IContextProperties
    {
        public object this[string key]
        {
            get { return ThreadContext.Properties[key]; }
            set { ThreadContext.Properties[key] = value; }
        }
    }
}
