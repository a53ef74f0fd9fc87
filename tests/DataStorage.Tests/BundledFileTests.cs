using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommandServiceClient;
using CommandServiceClient.Exceptions;
using DataStorage.Data;
using DataStorageServer;
using DataStorageUtility.ModelStorage;
using DataStorageUtility.OleFile;
using Xunit;

namespace DataStorage.Tests
{
    // The bundled model file from a central model, and the argument checks of RvtFile.
    public class BundledFileTests : IDisposable
    {
        private readonly FramingServer mServer = StandIn.Start();
        /// <summary>
        /// Not readonly: several tests pass it by ref, and C# allows that for a readonly field only
        /// inside the constructor.
        /// </summary>
        private string mServerName;

        public BundledFileTests()
        {
            mServerName = StandIn.Name(mServer);
        }

        public void Dispose()
        {
            mServer.Dispose();
        }

        private static string[] DownloadFolders()
        {
            // These are the temporary download folders that bundling makes; comparing the list
            // before and after a run shows the run removed its own folder.
            return Directory.GetDirectories(Path.GetTempPath(), "*_ModelDataFileDownload_*");
        }

        /// <summary>
        /// Creates the bundled file of each model at its destination, all at once on threads of
        /// their own, and gives what the stand-in printed meanwhile (one line a download).
        /// </summary>
        private string[] CreateBundledFiles(params (string Model, string Destination)[] files)
        {
            StringWriter serverOutput = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(serverOutput);
            try
            {
                // An exception on a worker thread would not fail the test, so each thread stores
                // its exception in its own slot, and the checks run only after every thread has
                // joined.
                Exception[] failures = new Exception[files.Length];
                Thread[] threads = files.Select((file, i) => new Thread(() =>
                {
                    // The call takes the server name by ref, so each thread passes its own copy
                    // instead of sharing the field.
                    string server = mServerName;
                    try
                    {
                        Assert.True(DataStorageToolClient.CreateRvtFileFromCentralModel(file.Model, file.Destination, ref server, "alice", false, false));
                        Assert.True(File.Exists(file.Destination));
                    }
                    catch (Exception e)
                    {
                        failures[i] = e;
                    }
                })).ToArray();
                // All threads start before any is joined, so the bundling calls overlap.
                Array.ForEach(threads, thread => thread.Start());
                Array.ForEach(threads, thread => thread.Join());
                // Writing the compound file needs COM structured storage (ole32), which exists on
                // Windows only: elsewhere the runtime refuses to marshal its COM interfaces.
                foreach (Exception failure in failures)
                {
                    if (OperatingSystem.IsWindows())
                        Assert.Null(failure);
                    else
                        Assert.IsType<System.Runtime.InteropServices.MarshalDirectiveException>(failure);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            // Gives one entry per printed line, e.g. one "Download Hotel_backup/..." line for each
            // file sent.
            return serverOutput.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void TheBundledFileIsBuiltFromTheLatestStreams()
        {
            string destination = Path.Combine(TestEnvironment.NewFolder("bundle"), "Hotel.rvt");
            string[] foldersBefore = DownloadFolders();
            string[] downloads = CreateBundledFiles((StandIn.Model, destination));
            Assert.Equal(11, downloads.Length);
            Assert.Contains("Download Hotel_backup/global.2.dat", downloads);
            Assert.Contains("Download Hotel_backup/1_2.rws", downloads);
            Assert.DoesNotContain("Download Hotel_backup/global.1.dat", downloads);
            // The download folder made for the bundle is gone afterwards.
            Assert.Equal(foldersBefore, DownloadFolders());
            Assert.Equal(LockStatus.Success, DataStorageDataClient.LockData(StandIn.Token("bob"), 129, mServerName));
        }

        [Fact]
        public void TwoModelsBundledAtOnceEachGetTheirOwnFiles()
        {
            // A copy of the model under another name gives a second model with the same streams,
            // so the two runs can be told apart only by their backup prefixes.
            StandIn.CopyFolder(Path.Combine(TestEnvironment.StoragePath, StandIn.Model), Path.Combine(TestEnvironment.StoragePath, "Annex.rvt"));
            string folder = TestEnvironment.NewFolder("bundle");
            string[] downloads = CreateBundledFiles((StandIn.Model, Path.Combine(folder, "Hotel.rvt")), ("Annex.rvt", Path.Combine(folder, "Annex.rvt")));
            // Each model gets exactly its own eleven files, and none from the other run.
            Assert.Equal(11, downloads.Count(line => line.StartsWith("Download Hotel_backup/")));
            Assert.Equal(11, downloads.Count(line => line.StartsWith("Download Annex_backup/")));
        }

        [Fact]
        public void AnExistingDestinationIsRefusedBeforeAnyLock()
        {
            string destination = Path.Combine(TestEnvironment.NewFolder("bundle"), "Hotel.rvt");
            File.WriteAllText(destination, "kept");
            // With bob holding the lock, alice's call would fail as busy if it locked first;
            // getting the destination error shows the existence check comes before the lock.
            Assert.Equal(LockStatus.Success, DataStorageDataClient.LockData(StandIn.Token("bob"), 129, mServerName));

            Assert.Throws<DestinationPathExistsException>(() => DataStorageToolClient.CreateRvtFileFromCentralModel(StandIn.Model, destination, ref mServerName, "alice", false, false));
            // The existing file is left as it was.
            Assert.Equal("kept", File.ReadAllText(destination));
        }

        [Fact]
        public void AUserAndAFreeModelAreRequired()
        {
            string destination = Path.Combine(TestEnvironment.NewFolder("bundle"), "Hotel.rvt");
            // An empty user name is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => DataStorageToolClient.CreateRvtFileFromCentralModel(StandIn.Model, destination, ref mServerName, "", false, false));

            Assert.Equal(LockStatus.Success, DataStorageDataClient.LockData(StandIn.Token("bob"), 129, mServerName));
            // bob's lock makes alice's bundling fail as busy, and no destination file is written.
            Assert.Throws<ServerModelLockBusyException>(() => DataStorageToolClient.CreateRvtFileFromCentralModel(StandIn.Model, destination, ref mServerName, "alice", false, false));
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public void WithoutAConfiguredServerNoServerIsSpecified()
        {
            string destination = Path.Combine(TestEnvironment.NewFolder("bundle"), "Hotel.rvt");
            // This overload has no server argument; with no server configured for the tests, it
            // throws ServerNotSpecifiedException.
            Assert.Throws<ServerNotSpecifiedException>(() => DataStorageToolClient.CreateRvtFileFromCentralModel(StandIn.Model, destination, "alice"));
        }

        [Fact]
        public void RvtFileArgumentChecksReturnFalseWithoutTouchingDisk()
        {
            string destination = Path.Combine(TestEnvironment.Root, "unwritten", "Model.rvt");
            Dictionary<string, string> streams = new Dictionary<string, string> { { "global", "global.1.dat" } };
            Dictionary<int, string> elements = new Dictionary<int, string> { { 0, "0_1.rws" } };

            // Each call leaves one input empty: first the named streams, then the element streams,
            // then the destination; each call returns false.
            Assert.False(RvtFile.GenerateRvtFileFromModelFolder(new Dictionary<string, string>(), elements, DataFormatVersion.DataFormat_03, destination));
            Assert.False(RvtFile.GenerateRvtFileFromModelFolder(streams, new Dictionary<int, string>(), DataFormatVersion.DataFormat_03, destination));
            Assert.False(RvtFile.GenerateRvtFileFromModelFolder(streams, elements, DataFormatVersion.DataFormat_03, ""));
            // The destination's parent folder is never created, so the checks come before any disk
            // work.
            Assert.False(Directory.Exists(Path.GetDirectoryName(destination)));
        }

        [Fact]
        public void ARootStorageIsCreatedFromABareFileName()
        {
            string current = Directory.GetCurrentDirectory();
            // A fresh current directory makes the bare name resolve inside it; the working
            // directory is process-wide, so the finally block restores it.
            Directory.SetCurrentDirectory(TestEnvironment.NewFolder("ole"));
            try
            {
                using (OleRootStorage storage = new OleRootStorage())
                {
                    if (OperatingSystem.IsWindows())
                        Assert.True(storage.Create("Bare.rvt"));
                    else
                        Assert.Throws<System.Runtime.InteropServices.MarshalDirectiveException>(() => storage.Create("Bare.rvt"));
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }
    }
}
