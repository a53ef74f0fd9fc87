// Stand-in for the data storage local and central servers: the console program.
// Usage: DataStorageServer <port> <storage folder> [central server name]
using System;
using System.IO;
using System.Threading;
using System.Xml;

using DataStorage.Data.ServiceContracts;
using DataStorage.Local.ServiceContracts;

namespace DataStorageServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: DataStorageServer <port> <storage folder> [central server name]");
                return 2;
            }

            // The storage root reaches DataStorageUtility through the application config: a copy
            // of the shipped DataStorage.config that names the given folder.
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(AppContext.BaseDirectory, "DataStorage.config"));
            ((XmlElement)config.SelectSingleNode("/configuration/DataStorageServiceConfiguration"))
                .SetAttribute("DefaultStoragePath", Path.GetFullPath(args[1]));
            string configPath = Path.Combine(Path.GetTempPath(), "DataStorageServer." + args[0] + ".config");
            config.Save(configPath);
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configPath);

            using (FramingServer server = Start(int.Parse(args[0]), args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("Data storage stand-in listening on 127.0.0.1:" + server.Port + ", storage " + Path.GetFullPath(args[1]));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// Starts a server on the port (0 for any free one) that is its own central server unless
        /// one is named.
        /// </summary>
        public static FramingServer Start(int port, string centralServerName)
        {
            FramingServer server = new FramingServer(port);
            StandInService service = new StandInService("127.0.0.1:" + server.Port, centralServerName);
            server.Start(new Dispatcher(service, typeof(ILocalService), typeof(IDataService)));
            return server;
        }
    }
}
