/*
 * Declares two enums: lock kinds valued 1 and 2, and permission source media.
 */
using System.Data.SQLite;

namespace DataStorageUtility
{
   public enum ModelLockKind
   {
      Data = 1,
      Permissions = 2
   }

   public enum PermissionSourceMedia
   {
      SQLiteDbSource,
      FileSource,
      Unknown
   }
}
