/*
 * Declares a custom System.Configuration section. It holds a required default storage path, two
 * optional 64-bit numeric settings, and two keyed element collections. Both collections are
 * BasicMap collections, so their children appear directly as DiskStorage or ModelToStorageMapEntry
 * elements with no add/remove/clear wrappers. Their keys are StorageName and ModelName
 * respectively. Emptiness of required strings is checked lazily in getters, so a bad value
 * surfaces on first read rather than when the section loads.
 */
using System;
using System.Configuration;

namespace DataStorageUtility.Configuration {
    class DataStorageServiceConfiguration : ConfigurationSection {
        [ConfigurationProperty("DefaultStoragePath", IsRequired = true)]
        public String DefaultStoragePath {
            get {
                // IsRequired only demands that the attribute be present, so an empty string still
                // loads, and the getter rejects null or empty on every read.
                String dspStr = (String)this["DefaultStoragePath"];
                if(String.IsNullOrEmpty(dspStr)) {
                    throw new Exception("DefaultStoragePath can not be empty");
                }
                return dspStr;
            }
            set { this["DefaultStoragePath"] = value; }
        }

        [ConfigurationProperty("MinChunkSizeInKB", IsRequired = false)]
        public Int64 MinChunkSizeInKB {
            // Optional and not range-checked, so zero or negative values reach callers unchanged.
            get { return (Int64)this["MinChunkSizeInKB"]; }
            set { this["MinChunkSizeInKB"] = value; }
        }

        [ConfigurationProperty("MaxThreadsForChunking", IsRequired = false)]
        public Int64 MaxThreadsForChunking {
            get { return (Int64)this["MaxThreadsForChunking"]; }
            set { this["MaxThreadsForChunking"] = value; }
        }

        [ConfigurationProperty("DiskStorages", IsRequired = false)]
        public DiskStoragesCollection DiskStorages {
            // There is no setter because the collection instance is owned by the section and is
            // filled in place from the configuration file.
            get { return (DiskStoragesCollection)this["DiskStorages"]; }
        } 

        [ConfigurationProperty("ModelToStorageMapEntries", IsRequired = false)]
        public ModelToStorageMapEntriesCollection ModelToStorageMapEntries {
            get { return (ModelToStorageMapEntriesCollection)this["ModelToStorageMapEntries"]; }
        }
    }

    class DiskStoragesCollection: ConfigurationElementCollection {
        protected override ConfigurationElement CreateNewElement() {
            return new DiskStorageElement();
        }

        /// <summary>
        /// The key comes from the validating StorageName getter, so an entry with an empty name
        /// throws when the collection keys it.
        /// </summary>
        protected override Object GetElementKey(ConfigurationElement element) {
            return ((DiskStorageElement)element).StorageName;
        }

        public override ConfigurationElementCollectionType CollectionType {
            // BasicMap together with the ElementName override lets each DiskStorage child sit
            // directly inside DiskStorages.
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override String ElementName { get { return "DiskStorage"; } }
    }
    public class DiskStorageElement : ConfigurationElement {
        [ConfigurationProperty("StorageName", IsRequired = true)]
        public String StorageName {
            get {
                String name = (String)this["StorageName"];
                if(String.IsNullOrEmpty(name)) {
                    throw new Exception("StorageName can not be empty");
                }
                return name;
            }
            set { this["StorageName"] = value; }
        }

        [ConfigurationProperty("StoragePath", IsRequired = true)]
        public String StoragePath {
            get {
                String path = (String)this["StoragePath"];
                if(String.IsNullOrEmpty(path)) {
                    throw new Exception("StoragePath can not be empty");
                }                
                return path;
            }
            set { this["StoragePath"] = value; }
        }
    }
    class ModelToStorageMapEntriesCollection: ConfigurationElementCollection {
        protected override ConfigurationElement CreateNewElement() {
            return new ModelToStorageMapEntryElement();
        }

        protected override Object GetElementKey(ConfigurationElement element) {
            // The key comes from the validating ModelName getter, so an empty model name throws
            // during keying.
            return ((ModelToStorageMapEntryElement)element).ModelName;
        }

        public override ConfigurationElementCollectionType CollectionType {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override String ElementName {
            get { return "ModelToStorageMapEntry"; }
        }
    }
    public class ModelToStorageMapEntryElement : ConfigurationElement {
        [ConfigurationProperty("ModelName", IsRequired = true)]
        public String ModelName {
            get {
                String name = (String)this["ModelName"];
                if(String.IsNullOrEmpty(name)) {
                    throw new Exception("ModelName can not be empty");
                }                
                return name;
            }
            set { this["ModelName"] = value; }
        }

        [ConfigurationProperty("StorageName", IsRequired = false)]
        public String StorageName {
            // Unlike ModelName, this has no emptiness check, so callers may receive null or an
            // empty string.
            get { return (String)this["StorageName"]; }
            set { this["StorageName"] = value; }
        }
    }
}
