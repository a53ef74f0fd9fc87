/*
 * A configuration section with one required AppDataFolder attribute, read and written through the
 * base indexer.
 */
using System.Configuration;

namespace DataStorageUtility.Configuration
{
    class RevitServerToolConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("AppDataFolder", IsRequired = true)]
        public string AppDataFolder
        {
            get { return (string)this["AppDataFolder"]; }
            set { this["AppDataFolder"] = value; }
        }
    }
}
