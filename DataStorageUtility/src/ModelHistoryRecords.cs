/*
 * Keeps a model's version history: ModelHistoryRecords gathers ModelHistoryRecord entries in the
 * order they are added. Each record holds one version's number, user, time, files, comment, major
 * and minor version and two sizes, all set only by its constructor.
 */
using System;
using System.Collections.Generic;

namespace DataStorageUtility
{
   public class ModelHistoryRecords
   {
      /// <summary>
      /// The setter is private, but the list itself is exposed, so callers can still add, remove or
      /// reorder entries directly.
      /// </summary>
      public List<ModelHistoryRecord> Items
      {
         get;
         private set;
      }

      public ModelHistoryRecords()
      {
         Items = new List<ModelHistoryRecord>();
      }

      /// <summary>
      /// Appends without checks, so null and duplicate records are accepted.
      /// </summary>
      public void Add(ModelHistoryRecord rec)
      {
         Items.Add(rec);
      }
   }

   public class ModelHistoryRecord
   {
      public int VersionNumber
      {
         get;
         private set;
      }

      public string UserName
      {
         get;
         private set;
      }

      public DateTime Time
      {
         get;
         private set;
      }

      /// <summary>
      /// Holds the array reference passed to the constructor, so later changes the caller makes to
      /// that array are visible through this property.
      /// </summary>
      public String[] ListOfFiles
      {
         get;
         private set;
      }

      public string Comment
      {
         get;
         private set;
      }

      public int MajorVersion
      {
         get;
         private set;
      }

      public int MinorVersion
      {
         get;
         private set;
      }

      public long ModelSize
      {
         get;
         private set;
      }

      public long SupportSize
      {
         get;
         private set;
      }

      public ModelHistoryRecord(int versionNumber, string userName, DateTime time, String[] listOfFiles, string comment, int majorVersion, int minorVersion, long modelSize, long supportSize)
      {
         VersionNumber = versionNumber;
         UserName = userName;
         Time = time;
         ListOfFiles = listOfFiles;
         Comment = comment;
         MajorVersion = majorVersion;
         MinorVersion = minorVersion;
         ModelSize = modelSize;
         SupportSize = supportSize;
      }
   }
}
