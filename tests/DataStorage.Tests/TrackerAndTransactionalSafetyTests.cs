/*
 * Covers the async upload tracker's bookkeeping and the TransactionalSafety staging area, where
 * each user's uploads and permission edits wait in a per-user folder under the model until commit.
 * Tests build their paths through TransactionalSafety. They check that commits move staged files
 * into the model's own folders and leave the staging folder empty. Model names carry GUIDs so that
 * runs do not share storage.
 */
using System;
using System.IO;
using System.Linq;
using DataStorage.Data;
using DataStorageDataContract;
using DataStorageUtility;
using Xunit;

namespace DataStorage.Tests
{
    // Async upload tracker and transactional safety.
    public class TrackerAndTransactionalSafetyTests
    {
        [Fact]
        public void TheTrackerFollowsUploadsAndExceptions()
        {
            // The file name is the tracker suffix itself, placed inside a new folder.
            string path = Path.Combine(TestEnvironment.NewFolder("tracker"), AsyncUploadTracker.sTrackerFileNameSuffix);
            using (AsyncUploadTracker tracker = new AsyncUploadTracker(path))
            {
                Assert.False(tracker.IsUploadInProgress("a.dat"));
                tracker.AddFileInfo("a.dat");
                tracker.AddFileInfo("b.dat");
                Assert.True(tracker.IsUploadInProgress("a.dat"));

                tracker.RemoveFileInfo("a.dat");
                // Removing a file that was never added is tolerated.
                tracker.RemoveFileInfo("never.dat");
                tracker.LogException("c.dat");
                Assert.False(tracker.IsUploadInProgress("a.dat"));

                string inProgress;
                Assert.True(tracker.IsAnyUploadInProgress(out inProgress));
                // Pending uploads and logged exceptions share one comma-terminated list: b.dat is
                // still pending, c.dat appears as an exception entry, and a.dat is gone.
                Assert.Equal("b.dat,Exception|Exception during asycn upload for file: c.dat,", inProgress);

                tracker.Delete();
                Assert.False(File.Exists(path));
                // After Delete the file is gone, the status reads null and nothing counts as in
                // progress.
                Assert.Null(tracker.FileUploadStatus());
                Assert.False(tracker.IsAnyUploadInProgress(out inProgress));
            }
        }

        private static ServiceModelSessionToken Token(string model, string user)
        {
            return new ServiceModelSessionToken(model, user, "host", Guid.NewGuid().ToString());
        }

        [Fact]
        public void UploadPathsStayInTheUsersDataFolder()
        {
            ServiceModelSessionToken token = Token("Safe.rvt", "alice");
            // A user's staging area sits under UserContent in the model's storage folder.
            string userFolder = Path.Combine(TestEnvironment.StoragePath, "Safe.rvt", "UserContent", "alice");
            string userData = Path.Combine(userFolder, "Data");
            Assert.Equal(userData, TransactionalSafety.UserModelDataPath(token));
            Assert.Equal(Path.Combine(userFolder, "Permissions"), TransactionalSafety.UserModelPermissionsPath(token));
            // Only the file name of the given permission path is kept, and it is placed in the
            // user's staging Permissions folder.
            Assert.Equal(Path.Combine(userFolder, "Permissions", "users.dat"), TransactionalSafety.PermissionFilePathInUsersTransactionalStore(token, "/elsewhere/users.dat"));

            // A plain file name resolves inside the token's user Data folder.
            Assert.Equal(Path.Combine(userData, "global.3.dat"), TransactionalSafety.GetPathForFileUploadOrDownload("Safe.rvt", "global.3.dat", token.ToString()));
            // Parent steps in the file name or in the token's user name, and an empty file name,
            // all give null instead of a path.
            Assert.Null(TransactionalSafety.GetPathForFileUploadOrDownload("Safe.rvt", "../../bob/Data/x.dat", token.ToString()));
            Assert.Null(TransactionalSafety.GetPathForFileUploadOrDownload("Safe.rvt", "x.dat", Token("Safe.rvt", "../../../Other.rvt").ToString()));
            Assert.Null(TransactionalSafety.GetPathForFileUploadOrDownload("Safe.rvt", "", token.ToString()));
        }

        [Fact]
        public void CreateNewCentralCommitsInTwoPasses()
        {
            string model = "Central" + Guid.NewGuid().ToString("N") + ".rvt";
            ServiceModelSessionToken token = Token(model, "alice");
            string userData = TransactionalSafety.UserModelDataPath(token);
            string[] committed;
            // Without a user data folder there is nothing to commit.
            TransactionalSafety.CommitData(token, new VersionNumber(1), false, "create", out committed);
            // With nothing staged, the out list stays null.
            Assert.Null(committed);

            TransactionalSafety.CreateDataFolder(new SaveRequestMessage { SessionToken = token, FirstPassForCreateNewCentral = true });
            SaveRequestMessage secondPass = new SaveRequestMessage { SessionToken = token, FirstPassForCreateNewCentral = false };
            // Before the second pass is handled, the message is recognised as the second pass.
            Assert.True(TransactionalSafety.IsCommitForCreateNewCentralSecondPass(secondPass));
            File.WriteAllText(Path.Combine(userData, "global.1.dat"), "uploaded");

            TransactionalSafety.CreateDataFolder(secondPass);
            // Handling the second pass keeps the file uploaded in between, and afterwards the same
            // message is no longer taken as a second pass.
            Assert.False(TransactionalSafety.IsCommitForCreateNewCentralSecondPass(secondPass));
            Assert.True(File.Exists(Path.Combine(userData, "global.1.dat")));

            string modelData = DataStorageUtils.getModelDataPathUsingModelPath(model);
            Directory.CreateDirectory(modelData);
            File.WriteAllText(Path.Combine(modelData, "global.1.dat"), "old");
            TransactionalSafety.CommitData(token, new VersionNumber(1), false, "create", out committed);
            // The commit reports the staged paths, overwrites the model's older copy and empties
            // the staging folder.
            Assert.Equal(new[] { Path.Combine(userData, "global.1.dat") }, committed);
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(modelData, "global.1.dat")));
            Assert.Empty(Directory.GetFiles(userData));

            // A new save starts from an empty user folder.
            File.WriteAllText(Path.Combine(userData, "stale.dat"), "stale");
            // Since this message no longer counts as a second pass, handling it clears stale.dat.
            TransactionalSafety.CreateDataFolder(secondPass);
            Assert.Empty(Directory.GetFiles(userData));
        }

        [Fact]
        public void PermissionsAreCopiedToTheUserAndCommittedBack()
        {
            string model = "Perms" + Guid.NewGuid().ToString("N") + ".rvt";
            ServiceModelSessionToken token = Token(model, "alice");
            DataStoragePermissionsUtils permissions = new DataStoragePermissionsUtils(model, PermissionSourceMedia.FileSource);
            Directory.CreateDirectory(permissions.ModelPermissionsStoragePath);
            // The file medium's paths are used, so the copy picks up users.dat and the element
            // file.
            File.WriteAllText(permissions.UserPermissionPath, "users");
            File.WriteAllText(permissions.ElementPermissionPath, "elements");

            TransactionalSafety.CreatePermissionsFolder(token);
            TransactionalSafety.CopyPermissionFilesToUserPermissionFolder(token, permissions);
            string userPermissions = TransactionalSafety.UserModelPermissionsPath(token);
            // The element file arrives under its file-medium name, eperms.dat.
            Assert.Equal(new[] { "eperms.dat", "users.dat" }, Directory.GetFiles(userPermissions).Select(Path.GetFileName).OrderBy(f => f));

            File.WriteAllText(Path.Combine(userPermissions, "users.dat"), "changed");
            // Committing copies the edited file back over the model's copy and empties the staging
            // folder.
            TransactionalSafety.CommitPermissions(token);
            Assert.Equal("changed", File.ReadAllText(permissions.UserPermissionPath));
            Assert.Empty(Directory.GetFiles(userPermissions));
        }
    }
}
