/*
 * Checks where permission files live for each storage medium and how lock database names are
 * formed. Paths resolve under the model's Permissions folder within the test storage root, and the
 * file names depend on the medium.
 */
using System.IO;
using DataStorage.Permissions;
using DataStorageUtility;
using Xunit;

namespace DataStorage.Tests
{
    // Permission file paths and lock database names.
    public class PermissionsAndLockNamesTests
    {
        [Fact]
        public void PermissionPathsSitInTheModelsPermissionsFolderPerMedium()
        {
            string permissions = Path.Combine(TestEnvironment.StoragePath, "Projects", "Hotel.rvt", "Permissions");

            DataStoragePermissionsUtils sqlite = new DataStoragePermissionsUtils("Projects/Hotel.rvt", PermissionSourceMedia.SQLiteDbSource);
            // The model name drops both the folder part and the extension of "Projects/Hotel.rvt".
            Assert.Equal("Hotel", sqlite.ModelName);
            Assert.Equal(Path.Combine(permissions, "ElementPermissions.db3"), sqlite.getPermissionPath(PermissionType.ElementPermission));
            Assert.Equal(Path.Combine(permissions, "RequestQueue.db3"), sqlite.getPermissionPath(PermissionType.RequestQueue));

            DataStoragePermissionsUtils files = new DataStoragePermissionsUtils("Projects/Hotel.rvt", PermissionSourceMedia.FileSource);
            Assert.Equal(Path.Combine(permissions, "users.dat"), files.getPermissionPath(PermissionType.UserPermission));
            Assert.Equal(Path.Combine(permissions, "wperms.dat"), files.getPermissionPath(PermissionType.WorksetPermission));

            DataStoragePermissionsUtils unknown = new DataStoragePermissionsUtils("Projects/Hotel.rvt", PermissionSourceMedia.Unknown);
            // An unknown medium yields no file path but still knows the permissions folder.
            Assert.Null(unknown.getPermissionPath(PermissionType.UserPermission));
            Assert.Equal(permissions, unknown.ModelPermissionsStoragePath);
        }

        [Fact]
        public void LockDatabaseNamesFollowTheLockKind()
        {
            Assert.Equal("Data_Users.lock", DataStorageLockDBUtils.GetModelLockDBName(ModelLockKind.Data));
            Assert.Equal("Permissions_Users.lock", DataStorageLockDBUtils.GetModelLockDBName(ModelLockKind.Permissions));
            // A kind value outside the enum leaves an empty prefix before "_Users.lock".
            Assert.Equal("_Users.lock", DataStorageLockDBUtils.GetModelLockDBName((ModelLockKind)7));
            Assert.Equal("super.lock", DataStorageLockDBUtils.getAdminLockDBName());
        }
    }
}
