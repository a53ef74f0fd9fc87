/*
 * Works out, from a model's path, the folder that holds its permission data and the file path of
 * each permission table, with file names chosen by the storage medium. The constructor sets every
 * path once and never changes them. getPermissionPath then maps a permission type to one of those
 * stored paths.
 */
using System.IO;

using DataStorage.Permissions;

namespace DataStorageUtility
{
    public class DataStoragePermissionsUtils
    {
        /// <summary>
        /// The model path's file name without its extension, so a path ending in Tower.rvt gives
        /// Tower. It is empty when no model path was given.
        /// </summary>
        public string ModelName
        {
            get
            {
                if (!string.IsNullOrEmpty(ModelPath))
                    return Path.GetFileNameWithoutExtension(ModelPath);
                return string.Empty;
            }
        }
        public string ModelPath { get; private set; }
        public string ModelPermissionsStoragePath { get; private set; }
        public string ElementPermissionPath { get; private set; }
        public string RequestPermissionPath { get; private set; }
        public string UserPermissionPath { get; private set; }
        public string WorksetPermissionPath { get; private set; }
        public string PermissionsTransactionPath { get; private set; }

        public DataStoragePermissionsUtils(string strModelPath, PermissionSourceMedia permStorageMedia)
        {
            ModelPath = strModelPath;
            // DataStorageUtils derives the permissions folder, and each table path below is
            // combined under it.
            ModelPermissionsStoragePath = DataStorageUtils.getModelPermissionsPathUsingModelPath(strModelPath);

            switch (permStorageMedia)
            {
                case PermissionSourceMedia.SQLiteDbSource:
                    {
                        ElementPermissionPath = Path.Combine(ModelPermissionsStoragePath, "ElementPermissions.db3");
                        RequestPermissionPath = Path.Combine(ModelPermissionsStoragePath, "RequestQueue.db3");
                        UserPermissionPath = Path.Combine(ModelPermissionsStoragePath, "UserTable.db3");
                        WorksetPermissionPath = Path.Combine(ModelPermissionsStoragePath, "WorksetPermissions.db3");
                        PermissionsTransactionPath = Path.Combine(ModelPermissionsStoragePath, "PermissionsTransaction_db.dat");
                    }
                    break;
                case PermissionSourceMedia.FileSource:
                    {
                        ElementPermissionPath = Path.Combine(ModelPermissionsStoragePath, "eperms.dat");
                        RequestPermissionPath = Path.Combine(ModelPermissionsStoragePath, "requests.dat");
                        UserPermissionPath = Path.Combine(ModelPermissionsStoragePath, "users.dat");
                        WorksetPermissionPath = Path.Combine(ModelPermissionsStoragePath, "wperms.dat");
                        PermissionsTransactionPath = Path.Combine(ModelPermissionsStoragePath, "PermissionsTransaction_file.dat");
                    }
                    break;
                // Any other medium leaves all five table paths null.
                default:
                    break;
            };
        }      

        /// <summary>
        /// Returns the stored path for the given type, or null for any type without a case here. It
        /// is also null when the constructor's medium left the paths unset. The transaction path
        /// has no permission type, so it is reached only through its property.
        /// </summary>
        public string getPermissionPath(PermissionType permType)
        {
            switch (permType)
            {
                case PermissionType.UserPermission:
                    return UserPermissionPath;
                case PermissionType.ElementPermission:
                    return ElementPermissionPath;
                case PermissionType.WorksetPermission:
                    return WorksetPermissionPath;
                case PermissionType.RequestQueue:
                    return RequestPermissionPath;
                default:
                    return null;
            }
        }
    }

}
