/*
 * Builds lock database file names: a model lock name is the ModelLockKind member name plus
 * "_Users.lock", and the admin lock name is always "super.lock".
 */
using System.Reflection;

namespace DataStorageUtility
{
    public static class DataStorageLockDBUtils
    {
        /// <summary>
        /// Scans the public static fields of ModelLockKind and returns the name of the first whose
        /// int value equals lockKind; with no match it returns null, and GetModelLockDBName then
        /// yields just "_Users.lock".
        /// </summary>
        private static string LockKindToString(ModelLockKind lockKind)
        {
            var modelLocktype = typeof(ModelLockKind);
            var fieldInfo = modelLocktype.GetFields(BindingFlags.Public | BindingFlags.Static);

            foreach (var field in fieldInfo)
            {
                var val = (int)field.GetValue(null);
                if (val == (int)lockKind)
                {
                    return field.Name;
                }
            }
            return null;
        }

        public static string GetModelLockDBName(ModelLockKind lockKind)
        {
            return LockKindToString(lockKind) + "_Users.lock";
        }

        public static string getAdminLockDBName()
        {
            return "super.lock";
        }
    }
}
