/*
 * Reads the settings classes from the test app config and checks that a missing section or an
 * empty storage root is refused. It also covers the storage path helpers and the switches read
 * from ServerDebug.ini. Tests that rewrite the config or the ini file restore them in finally
 * blocks, because later tests share both files.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Settings;
using Xunit;

namespace DataStorage.Tests
{
    // Storage layout, settings and server switches.
    public class SettingsAndLayoutTests
    {
        [Fact]
        public void SettingsAreReadFromTheApplicationConfig()
        {
            DataStorageServiceSettings settings = new DataStorageServiceSettings();
            // The storage root comes from the config that TestEnvironment wrote, and the other
            // values come from the shipped config.
            Assert.Equal(TestEnvironment.StoragePath, settings.DefaultStoragePath);
            Assert.Equal(1024, settings.MinChunkSizeInKB);
            Assert.Equal(4, settings.MaxThreadsForChunking);
            Assert.Equal("Main", settings.DiskStorages.Single().StorageName);
            Assert.Equal("Main", settings.ModelToStorageMapEntries.Single().StorageName);

            AutoSyncSettings autoSync = new AutoSyncSettings();
            Assert.Equal(60, autoSync.AutoSyncInterval);
            Assert.Equal(1, autoSync.AutoSyncLogLevel);
            Assert.Equal("/var/lib/datastorage-tool", new RevitServerToolSettings().AppDataFolder);
        }

        [Fact]
        public void AMissingSectionOrAnEmptyStoragePathIsRefused()
        {
            try
            {
                // Null drops the section and its declaration, which the settings class refuses
                // with a configuration error.
                TestEnvironment.WriteConfig(null);
                Assert.Throws<ConfigurationErrorsException>(() => new DataStorageServiceSettings());

                TestEnvironment.WriteConfig("");
                Exception e = Assert.ThrowsAny<Exception>(() => new DataStorageServiceSettings());
                Assert.Contains("DefaultStoragePath can not be empty", e.Message);
            }
            finally
            {
                // Restoring the normal config keeps later tests working even if an assertion above
                // fails.
                TestEnvironment.WriteConfig(TestEnvironment.StoragePath);
            }
        }

        [Fact]
        public void FoldersCountUnlessTheyAreCachedModels()
        {
            ServiceSessionToken token = new ServiceSessionToken("alice", "host", "op");
            string model = Path.Combine(TestEnvironment.StoragePath, "Cached.rvt");
            Directory.CreateDirectory(Path.Combine(TestEnvironment.StoragePath, "Plain"));
            Directory.CreateDirectory(model);

            // An empty relative path means the storage root itself, which exists here.
            Assert.True(DataStorageUtils.folderExists(token, ""));
            Assert.True(DataStorageUtils.folderExists(token, "Plain"));
            Assert.False(DataStorageUtils.folderExists(token, "Nowhere"));
            Assert.False(DataStorageUtils.isModelFolder(model));
            // A folder named like a model still counts as a folder until it holds Model.rvt.
            Assert.True(DataStorageUtils.folderExists(token, "Cached.rvt"));

            File.WriteAllText(Path.Combine(model, "Model.rvt"), "");
            Assert.True(DataStorageUtils.isModelFolder(model));
            // Once it holds Model.rvt it is a model folder and no longer counts.
            Assert.False(DataStorageUtils.folderExists(token, "Cached.rvt"));
        }

        [Fact]
        public void ServerNamesAndModelPaths()
        {
            // Spaces are trimmed and an IPv6 literal is bracketed, and one that is already
            // bracketed is not bracketed twice.
            Assert.Equal("net.tcp://[::1]", DataStorageUtils.uriString(" net.tcp:// ", " ::1 "));
            Assert.Equal("net.tcp://[::1]", DataStorageUtils.uriString("net.tcp://", "[::1]"));
            Assert.True(DataStorageUtils.isWellFormedServerName("::1"));
            // A host with a port is well formed, but a name containing a space is not.
            Assert.True(DataStorageUtils.isWellFormedServerName("server.example:808"));
            Assert.False(DataStorageUtils.isWellFormedServerName("two words"));

            string storage = Path.Combine(TestEnvironment.StoragePath, "Projects", "Hotel.rvt");
            // The forward-slash model path resolves under the storage root with the platform's
            // separators.
            Assert.Equal(storage, DataStorageUtils.getModelStoragePathUsingModelPath("Projects/Hotel.rvt"));
            Assert.Equal(Path.Combine(storage, "Data"), DataStorageUtils.getModelDataPathUsingModelPath("Projects/Hotel.rvt"));
            Assert.Equal(Path.Combine(storage, "Permissions"), DataStorageUtils.getModelPermissionsPathUsingModelPath("Projects/Hotel.rvt"));
        }

        [Fact]
        public void ServerSwitchesComeFromServerDebugIni()
        {
            string ini = Path.Combine(AppContext.BaseDirectory, "ServerDebug.ini");
            try
            {
                // Without the ini file, purging is on and keeping the cache is off.
                Assert.True(ServerDebugMode.IsPurgeOldDataVersionsEnabled());
                Assert.False(ServerDebugMode.IsKeepLocalServerCacheOnCoHostedServersEnabled());

                // Keys match regardless of case, a repeated key ends with its later value, and the
                // value x still turns its switch on.
                File.WriteAllLines(ini, new[] { "purgeolddataversions=0", "KeepLocalServerCacheOnCoHostedServers=1", "KeepLocalServerCacheOnCoHostedServers=0", "UploadAsyncToCentral=x" });
                Assert.False(ServerDebugMode.IsPurgeOldDataVersionsEnabled());
                Assert.False(ServerDebugMode.IsKeepLocalServerCacheOnCoHostedServersEnabled());
                Assert.True(ServerDebugMode.IsUploadAsyncToCentralEnabled());

                File.WriteAllLines(ini, new[] { "=1", "PurgeOldDataVersions=0" });
                Assert.True(ServerDebugMode.IsPurgeOldDataVersionsEnabled());
            }
            finally
            {
                // Deleting the ini restores the defaults for later tests.
                File.Delete(ini);
            }
        }
    }
}
