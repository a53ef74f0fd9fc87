/*
 * Exercises the per-model identification file and the data-version manager over folders of
 * versioned stream files. DataFolder builds a folder holding every listed stream at version 1 plus
 * extra versions and element files, which the version tests then search or prune. The 2011 tests
 * show how a marker-only identification file behaves before and after upgrading. The purge test
 * assembles a model's storage through DataStorageUtils paths, so the static purge finds it from
 * the session token alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStorage.Data;
using DataStorage.Permissions;
using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Exceptions;
using Xunit;

namespace DataStorage.Tests
{
    // Model identification file and model data versions.
    public class ModelFilesTests
    {
        /// <summary>
        /// These are the nine streams that format 03 needs. Other formats need more, so the same
        /// folder can pass or fail the completeness check depending on the format.
        /// </summary>
        private static readonly string[] sFormat03Streams = { "global", "history", "elemtable", "partitiontable", "incrementtable", "formats", "contents", "preview", "basicfileinfo" };

        /// <summary>
        /// A data folder with two versions of "global", a minor-versioned file, and element
        /// streams 0 (newer 0_3, older 0_9), 1 (empty) and 2 (highest, empty).
        /// </summary>
        private static string DataFolder(params string[] streams)
        {
            string folder = TestEnvironment.NewFolder("Data");
            foreach (string stream in streams)
                File.WriteAllText(Path.Combine(folder, stream + ".1.dat"), stream);
            // notes.txt matches no stream pattern and is there to show that such files are left
            // alone.
            foreach (string file in new[] { "global.2.dat", "global.1.5.dat", "0_9.rws", "0_3.rws", "1_0.rws", "2_0.rws", "notes.txt" })
                File.WriteAllText(Path.Combine(folder, file), file);
            return folder;
        }

        [Fact]
        public void IdentificationFilesKeepFormatsAndIdentity()
        {
            // The file sits in a folder that does not exist yet.
            ModelIdentificationFile file = new ModelIdentificationFile(Path.Combine(TestEnvironment.NewFolder("model"), "sub", "Id.xml"));
            file.create(false);
            Assert.False(file.isFor2011Model());
            Assert.True(file.setDataFormatVersion(DataFormatVersion.DataFormat_03));
            // Setting the format twice is allowed, and the second value is the one read back.
            Assert.True(file.setDataFormatVersion(DataFormatVersion.VersionUntagged));
            Assert.True(file.setPermissionsFormatVersion(PermissionsFormatVersion.PermissionsFormatVersionFor2011));
            // The returned identity is compared below with the one read back from the file.
            PermissionsIdentity identity = file.setNewPermissionsIdentity();

            Assert.Equal(DataFormatVersion.VersionUntagged, file.DataFormatVersion);
            Assert.Equal(PermissionsFormatVersion.PermissionsFormatVersionFor2011, file.PermissionsFormatVersion);
            Assert.Equal(identity.IdentityGUID.GUID, file.PermissionsIdentity.IdentityGUID.GUID);
            Assert.NotEqual(Guid.Empty, identity.IdentityGUID.GUID);
        }

        [Fact]
        public void A2011FileIsAnEmptyMarkerUntilUpgraded()
        {
            ModelIdentificationFile file = new ModelIdentificationFile(Path.Combine(TestEnvironment.NewFolder("model"), "Id.xml"));
            file.create(true);
            Assert.True(file.isFor2011Model());
            // A 2011 marker reports the 2011 data format and an empty identity GUID, and it
            // refuses a new data format.
            Assert.Equal(DataFormatVersion.DataFormatVersionFor2011, file.getDataFormatVersion());
            Assert.Equal(Guid.Empty, file.getPermissionsIdentity().IdentityGUID.GUID);
            Assert.False(file.setDataFormatVersion(DataFormatVersion.DataFormat_03));

            // After the upgrade the file has a fresh identity, but reading its data format throws
            // the corruption exception.
            file.upgradeIfBeFor2011Model();
            Assert.False(file.isFor2011Model());
            Assert.NotEqual(Guid.Empty, file.getPermissionsIdentity().IdentityGUID.GUID);
            Assert.Throws<DataStorageModelCorruptedException>(() => file.getDataFormatVersion());
        }

        [Fact]
        public void CorruptOrMissingIdentificationFilesAreReported()
        {
            string folder = TestEnvironment.NewFolder("model");
            // Truncated XML and a missing file both surface as the model-corrupted exception, not
            // as XML or file-not-found errors.
            File.WriteAllText(Path.Combine(folder, "Bad.xml"), "<CentralModel><Data");
            Assert.Throws<DataStorageModelCorruptedException>(() => new ModelIdentificationFile(Path.Combine(folder, "Bad.xml")).getPermissionsFormatVersion());
            Assert.Throws<DataStorageModelCorruptedException>(() => new ModelIdentificationFile(Path.Combine(folder, "None.xml")).isFor2011Model());
        }

        [Fact]
        public void TheLatestStreamsAreFound()
        {
            IDictionary<string, string> streams = new Dictionary<string, string>();
            IDictionary<int, string> elements = new Dictionary<int, string>();
            string folder = DataFolder(sFormat03Streams);
            Assert.True(new ModelDataVersionManager(folder, DataFormatVersion.dfvRevitServer).GetLatestStreamFiles(ref streams, ref elements));

            Assert.Equal(sFormat03Streams.OrderBy(s => s), streams.Keys.OrderBy(s => s));
            // Of global.1.dat, global.1.5.dat and global.2.dat, the highest version is picked, and
            // notes.txt adds no entry.
            Assert.Equal(Path.Combine(folder, "global.2.dat"), streams["global"]);
            // Element 1 gets no entry while element 2 does, and for element 0 the file 0_3.rws is
            // chosen over 0_9.rws.
            Assert.Equal(new[] { 0, 2 }, elements.Keys.OrderBy(k => k));
            Assert.Equal(Path.Combine(folder, "0_3.rws"), elements[0]);
        }

        [Fact]
        public void AMissingStreamFailsTheSanityCheck()
        {
            IDictionary<string, string> streams = new Dictionary<string, string>();
            IDictionary<int, string> elements = new Dictionary<int, string>();
            // Formats other than 03 also need contentdocuments and transmissiondata.
            string folder = DataFolder(sFormat03Streams);
            FileNotFoundException e = Assert.Throws<FileNotFoundException>(() => new ModelDataVersionManager(folder, DataFormatVersion.DataFormatVersionFor2011).GetLatestStreamFiles(ref streams, ref elements));
            // The exception names the missing stream rather than the folder.
            Assert.Equal("contentdocuments", e.FileName);

            // Passing false skips the completeness check, so the same folder succeeds.
            Assert.True(new ModelDataVersionManager(folder, DataFormatVersion.DataFormatVersionFor2011).GetLatestStreamFiles(ref streams, ref elements, false));
        }

        [Fact]
        public void OldStreamFilesAreDeleted()
        {
            string folder = DataFolder(sFormat03Streams);
            new ModelDataVersionManager(folder, DataFormatVersion.DataFormat_03).DeleteOldStreamFiles();

            string[] left = Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();
            Assert.Contains("global.2.dat", left);
            Assert.Contains("0_3.rws", left);
            Assert.Contains("2_0.rws", left);
            Assert.Contains("notes.txt", left);
            Assert.DoesNotContain("global.1.dat", left);
            Assert.DoesNotContain("global.1.5.dat", left);
            Assert.DoesNotContain("0_9.rws", left);
            Assert.DoesNotContain("1_0.rws", left);
            // Eight streams keep their only version and global keeps global.2.dat, which makes 9
            // files; adding 0_3.rws, 2_0.rws and notes.txt gives 12.
            Assert.Equal(sFormat03Streams.Length + 3, left.Length);
        }

        [Fact]
        public void PurgingAModelUsesItsStoredFormat()
        {
            // A GUID in the model name gives each run its own storage folder under the shared
            // root.
            string model = "Purge" + Guid.NewGuid().ToString("N") + ".rvt";
            string storage = DataStorageUtils.getModelStoragePathUsingModelPath(model);
            ModelIdentificationFile id = new ModelIdentificationFile(DataStorageUtils.getModelIdentificationFilePathUsingModelStoragePath(storage));
            id.create(false);
            // The purge is expected to read this stored format, and with it the nine streams
            // present are enough.
            id.setDataFormatVersion(DataFormatVersion.DataFormat_03);
            // The generated data folder is moved into the model's Data location rather than
            // copied.
            Directory.Move(DataFolder(sFormat03Streams), DataStorageUtils.getModelDataPathUsingModelStoragePath(storage));

            ModelDataVersionManager.PurgeOldDataVersions(new ServiceModelSessionToken(model, "alice", "host", "op"));
            Assert.False(File.Exists(Path.Combine(DataStorageUtils.getModelDataPathUsingModelPath(model), "global.1.dat")));
            Assert.True(File.Exists(Path.Combine(DataStorageUtils.getModelDataPathUsingModelPath(model), "global.2.dat")));
        }
    }
}
