/*
 * Loads the AutoSyncConfiguration section from the application config and copies its two values
 * into read-only properties at construction, so later changes to the config file do not reach an
 * existing instance.
 */
using System.Configuration;
using DataStorageUtility.Configuration;

namespace DataStorageUtility.Settings
{
    public class AutoSyncSettings
    {
        private AutoSyncConfiguration m_serviceConfig;

        public AutoSyncSettings()
        {
            AutoSyncInterval = ServiceConfig.AutoSyncInterval;
            AutoSyncLogLevel = ServiceConfig.AutoSyncLogLevel;
        }

        /// <summary>
        /// Loads the section once per instance. RefreshSection makes that load reread the config
        /// file rather than a cached copy, and a missing section throws
        /// ConfigurationErrorsException from the constructor.
        /// </summary>
        private AutoSyncConfiguration ServiceConfig
        {
            get
            {
                if (m_serviceConfig == null)
                {
                    string configSectionName = "AutoSyncConfiguration";
                    ConfigurationManager.RefreshSection(configSectionName);
                    m_serviceConfig = (AutoSyncConfiguration)ConfigurationManager.GetSection(configSectionName);
                    if (m_serviceConfig == null)
                    {
                        throw new ConfigurationErrorsException(configSectionName + " section not found in application config file");
                    }
                }
                return m_serviceConfig;
            }
        }

        public int AutoSyncInterval { get; private set; }
        public int AutoSyncLogLevel { get; private set; }
    }
}
