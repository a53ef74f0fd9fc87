using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using Xunit;

// Settings, storage folder and logging are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStorage.Tests
{
    /// <summary>
    /// Points the application config at a copy of the shipped DataStorage.config whose storage
    /// root is a fresh temporary folder.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "DataStorageTests_" + Guid.NewGuid().ToString("N"));
        public static readonly string StoragePath = Path.Combine(Root, "storage");
        public static readonly string ConfigPath = Path.Combine(Root, "app.config");
        public static readonly string ShippedConfig = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DataStorage.config"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(StoragePath);
            WriteConfig(StoragePath);
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", ConfigPath);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Root, true);
        }

        /// <summary>
        /// Writes the shipped config with the given storage root, or without the data storage
        /// section and its declaration when storagePath is null.
        /// </summary>
        public static void WriteConfig(string storagePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ShippedConfig);
            XmlElement section = (XmlElement)doc.SelectSingleNode("/configuration/DataStorageServiceConfiguration");
            if (storagePath == null)
            {
                section.ParentNode.RemoveChild(section);
                XmlNode declaration = doc.SelectSingleNode("/configuration/configSections/section[@name='DataStorageServiceConfiguration']");
                declaration.ParentNode.RemoveChild(declaration);
            }
            else
            {
                section.SetAttribute("DefaultStoragePath", storagePath);
            }
            doc.Save(ConfigPath);
        }

        /// <summary>
        /// A new empty folder under the test root.
        /// </summary>
        public static string NewFolder(string name)
        {
            string path = Path.Combine(Root, name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
