using System;
using System.Collections;
using System.IO;
using CommandServiceClient;
using CommandServiceClient.Exceptions;
using DataStorage.Data;
using DataStorageServer;
using Xunit;

namespace DataStorage.Tests
{
    // Data service calls and their fault translation against the stand-in server, through
    // DataStorageDataClient.
    public class DataClientTests : IDisposable
    {
        private readonly FramingServer mServer = StandIn.Start();
        /// <summary>
        /// Computed on each use from the running server.
        /// </summary>
        private string Server { get { return StandIn.Name(mServer); } }

        public void Dispose()
        {
            mServer.Dispose();
        }

        [Fact]
        public void ServiceIsAliveOnlyWhereAServerListens()
        {
            Assert.True(DataStorageDataClient.IsServiceAlive(StandIn.Token("alice"), Server));
            // Where nothing answers, the check returns false instead of throwing.
            Assert.False(DataStorageDataClient.IsServiceAlive(StandIn.Token("alice"), StandIn.Silent()));
        }

        [Fact]
        public void ModelDataIsLockedForOneUserUntilUnlocked()
        {
            Assert.Equal(LockStatus.Success, DataStorageDataClient.LockData(StandIn.Token("alice"), 129, Server));
            // The server refuses bob with a contention fault, and the client turns it into the
            // ModelLockedBySomeoneElse status instead of an exception.
            Assert.Equal(LockStatus.ModelLockedBySomeoneElse, DataStorageDataClient.LockData(StandIn.Token("bob"), 129, Server));
            Assert.Equal(LockStatus.Unlocked, DataStorageDataClient.UnlockData(StandIn.Token("alice"), Server));
            // Once alice has unlocked, bob can take the lock.
            Assert.Equal(LockStatus.Success, DataStorageDataClient.LockData(StandIn.Token("bob"), 129, Server));
            Assert.Equal(LockStatus.Unlocked, DataStorageDataClient.UnlockData(StandIn.Token("bob"), Server));
        }

        [Fact]
        public void TheFileListHoldsTheLatestStreams()
        {
            ArrayList files;
            Assert.Equal(ValidationStatus.ValidationSuccess, DataStorageDataClient.GetListOfModelDataFilesWithoutLocking_2012(StandIn.Token("alice"), out files, Server));
            // Only the latest file of each stream is listed: global.2.dat but not global.1.dat,
            // eleven in all.
            Assert.Contains("global.2.dat", files.ToArray());
            Assert.Contains("1_2.rws", files.ToArray());
            Assert.DoesNotContain("global.1.dat", files.ToArray());
            Assert.Equal(11, files.Count);
        }

        [Fact]
        public void AFileIsDownloaded()
        {
            string target = Path.Combine(TestEnvironment.NewFolder("download"), "global.2.dat");
            // The server maps "Hotel_backup/" to the data folder of Hotel.rvt, so the bytes must
            // match the file there.
            Assert.True(DataStorageDataClient.DownloadFileWithPrivateProxy(StandIn.Token("alice"), "Hotel_backup/global.2.dat", target, Server));
            Assert.Equal(File.ReadAllBytes(Path.Combine(StandIn.ModelDataPath, "global.2.dat")), File.ReadAllBytes(target));
        }

        [Fact]
        public void TheModelDataFormatVersionIsRead()
        {
            Assert.Equal(DataFormatVersion.DataFormat_03, DataStorageDataClient.ModelDataFormatVersion(StandIn.Token("alice"), Server));
        }

        [Fact]
        public void ServiceFaultsBecomeTypedExceptions()
        {
            // A model with no identification file makes the server send the model-missing fault,
            // which becomes ServerModelMissingException.
            Assert.Throws<ServerModelMissingException>(() => DataStorageDataClient.LockData(StandIn.Token("alice", "Missing.rvt"), 129, Server));
            // A server name where nothing listens gives a communication exception that wraps the
            // endpoint failure.
            ServerCommunicationException e = Assert.Throws<ServerCommunicationException>(() => DataStorageDataClient.ModelDataFormatVersion(StandIn.Token("alice"), StandIn.Silent()));
            Assert.IsAssignableFrom<System.ServiceModel.EndpointNotFoundException>(e.InnerException);
            // A fault the server sends is a data failure, not a communication one.
            ServerDataException fault = Assert.Throws<ServerDataException>(() => DataStorageDataClient.DownloadFileWithPrivateProxy(StandIn.Token("alice"), "Hotel_backup/none.dat", Path.Combine(TestEnvironment.Root, "none.dat"), Server));
            Assert.Contains("No such model data file", fault.InnerException.Message);
        }
    }
}
