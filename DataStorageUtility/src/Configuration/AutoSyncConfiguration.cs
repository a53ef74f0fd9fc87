using System.Configuration;

namespace DataStorageUtility.Configuration
{
    /// <summary>
    /// This class represents the parent of all the configuration items
    /// that will exist in the .config file.  In order for the .NET configuration
    /// framework to automatically deserialize the XML to these .NET objects,
    /// we need to construct them in a certain way.  There are several rules:
    /// 
    ///      - Derive from System.Configuration.ConfigurationSection
    ///      
    ///      - Add ConfigurationPropertyAttribute to the properties that you want
    ///        serialized in the .config XML file
    /// </summary>
    /// <remarks></remarks>
    class AutoSyncConfiguration : ConfigurationSection
    {
        /// <summary>
        /// Auto sync interval, read from the required "AutoSyncInterval" attribute.
        /// </summary>
        [ConfigurationProperty("AutoSyncInterval", IsRequired = true)]
        public int AutoSyncInterval
        {
            get
            {
                // The configuration system has already converted the attribute to int, so the cast
                // does not parse text.
                return (int)this["AutoSyncInterval"];
            }
            set
            {
                this["AutoSyncInterval"] = value;
            }
        }

        /// <summary>
        /// Auto sync log level, read from the required "AutoSyncLogLevel" attribute.
        /// </summary>
        [ConfigurationProperty("AutoSyncLogLevel", IsRequired = true)]
        public int AutoSyncLogLevel
        {
            get
            {
                return (int)this["AutoSyncLogLevel"];
            }
            set
            {
                this["AutoSyncLogLevel"] = value;
            }
        }
    }
}
