/*
 * Exposes service settings from the DataStorageServiceConfiguration section of the application
 * config file, which ServiceConfig loads lazily and caches per instance. The constructor reads
 * that section at once to copy three scalar values, so constructing an instance throws
 * ConfigurationErrorsException if the section is missing.
 */
using System.Collections.Generic;
using System.Linq;
using DataStorageUtility.Configuration;
using DataStorageUtility.Exceptions;
using System.Configuration;

namespace DataStorageUtility.Settings
{
   public class DataStorageServiceSettings
   {
      const string STR_ConfigSectionName = "DataStorageServiceConfiguration";
      
      private DataStorageServiceConfiguration m_serviceConfig = null;

      public DataStorageServiceSettings()
      {
         DefaultStoragePath = ServiceConfig.DefaultStoragePath;
         MinChunkSizeInKB = ServiceConfig.MinChunkSizeInKB;
         MaxThreadsForChunking = ServiceConfig.MaxThreadsForChunking;
      }

      private DataStorageServiceConfiguration ServiceConfig
      {
         get
         {
            // The refresh and reload happen only while the cache is empty, so edits to the config
            // file made after that are not seen by this instance.
            if (m_serviceConfig == null)
            {
               string sectionName = STR_ConfigSectionName;
               // Always refresh to avoid unit test caching issues
               ConfigurationManager.RefreshSection(sectionName);
               m_serviceConfig = (DataStorageServiceConfiguration)ConfigurationManager.GetSection(sectionName);
               if (m_serviceConfig == null)
               {
                  throw new ConfigurationErrorsException(sectionName + " section not found in application config file");
               }
            }
            return m_serviceConfig;
         }
      }

      /// <summary>
      /// A list of disk storages
      /// </summary>
      public IEnumerable<DiskStorageElement> DiskStorages
      {
         get
         {
            // Typing the range variable casts each element, and the query is deferred, so an
            // element of another type fails with InvalidCastException only when the result is
            // enumerated.
            return from DiskStorageElement diskStorages in ServiceConfig.DiskStorages
                   select diskStorages;
         }
      }

      /// <summary>
      /// A list of model storage entries
      /// </summary>
      public IEnumerable<ModelToStorageMapEntryElement> ModelToStorageMapEntries
      {
         get
         {
            return from ModelToStorageMapEntryElement modelToStorageMapEntry in ServiceConfig.ModelToStorageMapEntries
                   select modelToStorageMapEntry;
         }
      }

      /// <summary>
      /// These three values are copied once in the constructor, while the two collection properties
      /// query the cached section on each call.
      /// </summary>
      public string DefaultStoragePath { get; private set; }
      public long MinChunkSizeInKB { get; private set; }
      public long MaxThreadsForChunking { get; private set; }
   }
}
