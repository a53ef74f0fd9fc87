/*
 * Starts servers on free ports over the shared test storage and builds names and session tokens
 * for them. The static constructor copies the sample storage into the storage root before any
 * member is first used, so every server started here sees the Hotel.rvt model.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DataStorageDataContract;
using DataStorageServer;

namespace DataStorage.Tests
{
    /// <summary>
    /// Starts stand-in servers over the tests' storage root, which holds a copy of the sample
    /// storage shipped with the stand-in (model "Hotel.rvt", data format 03).
    /// </summary>
    internal static class StandIn
    {
        public const string Model = "Hotel.rvt";

        static StandIn()
        {
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "SampleStorage"), TestEnvironment.StoragePath);
        }

        public static FramingServer Start(string centralServerName = null)
        {
            // Port 0 lets the system choose a free port, which Name then reads back from the
            // server.
            return Program.Start(0, centralServerName);
        }

        public static string Name(FramingServer server)
        {
            return "127.0.0.1:" + server.Port;
        }

        /// <summary>
        /// A server name on which nothing listens.
        /// </summary>
        public static string Silent()
        {
            // The listener only holds a free port long enough to read its number, and after Stop
            // nothing listens there.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1:" + port;
        }

        public static ServiceModelSessionToken Token(string user, string model = Model)
        {
            // Each token gets a new GUID as its last part, so no two tokens made here are equal.
            return new ServiceModelSessionToken(model, user, Environment.MachineName, Guid.NewGuid().ToString());
        }

        public static string ModelDataPath
        {
            get { return Path.Combine(TestEnvironment.StoragePath, Model, "Data"); }
        }

        internal static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}
