/*
 * Checks that log output lands where the active log4net configuration points it, and covers a few
 * file helpers. Each test swaps in its own config through Config, which also sets the file that
 * LogLines then reads. Dispose points LogUtility and BlockTimer back at the shipped config so that
 * later tests log as the program would. Separate tests cover the trace listener's file numbering,
 * folder reset and the backup path beside a model.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommandServiceClient;
using DataStorageUtility.Logging;
using Xunit;

namespace DataStorage.Tests
{
    // Logging, folder reset and backup stream path.
    public class LoggingTests : IDisposable
    {
        private readonly string mFolder = TestEnvironment.NewFolder("logs");
        /// <summary>
        /// Set by each Config call, so LogLines reads the file of the most recently applied config.
        /// </summary>
        private string mLogFile;

        /// <summary>
        /// A log4net config of the test's own, writing the given level and above to a new file.
        /// </summary>
        private string Config(string level)
        {
            // A GUID in the name gives every config a fresh, empty file, so line counts never
            // include earlier writes.
            mLogFile = Path.Combine(mFolder, level + Guid.NewGuid().ToString("N") + ".log");
            string config = Path.Combine(mFolder, level + ".config");
            File.WriteAllText(config, "<log4net><appender name='F' type='log4net.Appender.FileAppender'><file value='" + mLogFile + "' />"
                + "<layout type='log4net.Layout.PatternLayout'><conversionPattern value='%level %logger [%property{ProcessLocation}] %message%newline' /></layout></appender>"
                + "<root><level value='" + level + "' /><appender-ref ref='F' /></root></log4net>");
            return config;
        }

        private string[] LogLines()
        {
            // A config that logs nothing may leave no file behind, and that case reads as no
            // lines.
            return File.Exists(mLogFile) ? File.ReadAllLines(mLogFile) : new string[0];
        }

        public void Dispose()
        {
            LogUtility.SetConfigFileName("log4Net.config");
            BlockTimer.SetConfigFileName("log4Net.config");
        }

        [Fact]
        public void CommentsAndExceptionsLandInTheConfiguredFile()
        {
            LogUtility.SetConfigFileName(Config("INFO"));
            LogUtility.logComment("hello");
            // The inner message's line break is expected to show up as a space, which keeps the
            // whole exception on the second line.
            LogUtility.logException(new InvalidOperationException("outer", new IOException("inner" + Environment.NewLine + "text")));

            string[] lines = LogLines();
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("INFO LogUtility [", lines[0]);
            Assert.EndsWith("Comment: hello", lines[0]);
            Assert.Contains("Exception: (InvalidOperationException, outer)(IOException, inner text) StackTrace: [", lines[1]);
            // From "hello|" only the text before the bar is expected back.
            Assert.Equal("hello", LogUtility.logSessionTokenInfo("hello|", "ignored"));

            // Raising the threshold to ERROR silences comments, which are logged at INFO.
            LogUtility.SetConfigFileName(Config("ERROR"));
            LogUtility.logComment("not written");
            Assert.Empty(LogLines());
        }

        [Fact]
        public void TheShippedConfigWritesInfoBesideTheProgram()
        {
            LogUtility.SetConfigFileName("log4Net.config");
            string marker = "shipped " + Guid.NewGuid();
            LogUtility.logComment(marker);
            // The GUID marker ensures that the last line of the shared log file is this test's own
            // write.
            Assert.EndsWith("Comment: " + marker, File.ReadLines(Path.Combine(AppContext.BaseDirectory, "DataStorage.log")).Last());
        }

        [Fact]
        public void InnerExceptionsAreLoggedIndented()
        {
            LogUtility.SetConfigFileName(Config("INFO"));
            DataStorageDataClient.outputExceptionMessageToLogFile(new InvalidOperationException("outer", new IOException("inner")));
            // Dropping everything up to "] " leaves just the message, and each deeper exception is
            // indented two more spaces.
            Assert.Equal(new[] { "Comment:   System.InvalidOperationException: outer", "Comment:     System.IO.IOException: inner" }, LogLines().Select(l => l.Substring(l.IndexOf("] ") + 2)));
        }

        [Fact]
        public void BlockTimerLogsOnlyWhenDebugIsOn()
        {
            BlockTimer.SetConfigFileName(Config("DEBUG"));
            using (new BlockTimer("work"))
            {
            }
            // Cutting from " [" through "]" drops the property, so "INFO BlockTimer [p]
            // BlockStart: work" becomes "INFO BlockTimer BlockStart: work". The start is logged at
            // INFO and the end at DEBUG.
            Assert.Equal(new[] { "INFO BlockTimer BlockStart: work", "DEBUG BlockTimer BlockEnd: work" }, LogLines().Select(l => l.Remove(l.IndexOf(" ["), l.IndexOf("] ") - l.IndexOf(" [") + 1)));

            BlockTimer.SetConfigFileName(Config("INFO"));
            using (new BlockTimer("quiet"))
            {
            }
            // At INFO the timer writes nothing at all, not even its INFO start line.
            Assert.Empty(LogLines());
        }

        [Fact]
        public void TraceFilesAreNumberedAndKeptWithinTheirQuotas()
        {
            // An earlier file numbered 6 sets where the numbering continues.
            File.WriteAllText(Path.Combine(mFolder, "trace.6.svclog"), "earlier");
            DataStorageMultipleXmlWritersTraceListener listener = new DataStorageMultipleXmlWritersTraceListener(Path.Combine(mFolder, "trace.svclog"));
            listener.Attributes["maxFileSizeInKB"] = "1";
            listener.Attributes["maxFileCount"] = "2";
            for (int i = 0; i < 6; i++)
            {
                listener.TraceEvent(new TraceEventCache(), "test", TraceEventType.Information, i, new string('x', 700));
                listener.Flush();
            }
            listener.Close();

            string[] files = Directory.GetFiles(mFolder, "trace.*.svclog").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            // The expected names fit one file per event numbered after 6, which gives 7 through
            // 12, with the count limit of 2 keeping only the last two.
            Assert.Equal(new[] { "trace.11.svclog", "trace.12.svclog" }, files);
            Assert.All(files, f => Assert.Contains("xxxx", File.ReadAllText(Path.Combine(mFolder, f))));
        }

        [Fact]
        public void FoldersAreResetAndBackupPathsBuilt()
        {
            string folder = Path.Combine(mFolder, "cache");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "f.dat"), "x");

            // With true the folder is emptied, nested folders included, but kept; with false it is
            // removed.
            Assert.True(DataStorageClientUtils.dumpFolder(folder, true));
            Assert.True(Directory.Exists(folder));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Assert.True(DataStorageClientUtils.dumpFolder(folder, false));
            Assert.False(Directory.Exists(folder));

            // The model's extension is dropped and "_backup" is appended, forming a sibling folder
            // that holds the stream.
            Assert.Equal(Path.Combine("/models", "Hotel_backup", "f.dat"), DataStorageClientUtils.getBackUpStreamPathFromModelPath(Path.Combine("/models", "Hotel.rvt"), "f.dat"));
        }
    }
}
