/*
 * Loads AppDataFolder from the RevitServerToolConfiguration section of the application config when
 * constructed. The section is refreshed before it is read, so changes saved to the config file
 * since it was last loaded are seen. A missing section throws ConfigurationErrorsException.
 */
using System.Configuration;

using DataStorageUtility.Configuration;

namespace DataStorageUtility.Settings
{
    public class RevitServerToolSettings
    {
        #region Constructors

        public RevitServerToolSettings()
        {
            AppDataFolder = ServiceConfig.AppDataFolder;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Loaded once per settings instance and cached in m_serviceConfig. Since only the
        /// constructor reads it, each new RevitServerToolSettings reloads the section.
        /// </summary>
        private RevitServerToolConfiguration ServiceConfig
        {
            get
            {
                if (m_serviceConfig == null)
                {
                    string sectionName = "RevitServerToolConfiguration";
                    ConfigurationManager.RefreshSection(sectionName);
                    m_serviceConfig = (RevitServerToolConfiguration)ConfigurationManager.GetSection(sectionName);
                    if (m_serviceConfig == null)
                    {
                        throw new ConfigurationErrorsException(sectionName + " section not found in application config file");
                    }
                }
                return m_serviceConfig;
            }
        }

        public string AppDataFolder
        {
            get;
            private set;
        }

        #endregion

        #region Fields

        private RevitServerToolConfiguration m_serviceConfig;

        #endregion
    }
}
