/*
 * Reads on/off switches from ServerDebug.ini in the folder of the executing assembly, one
 * "Name=number" line per switch. It falls back to a per-switch default when the file or the line
 * is absent. Each query rereads the file, so edits take effect on the next call.
 */
using System;
using System.IO;
using System.Reflection;



namespace DataStorageUtility
{
    public static class ServerDebugMode
    {
        const string gStrServerDebugModeFileName = "ServerDebug.ini";

        /// <summary>
        /// Fixed at true; the ini file is not consulted.
        /// </summary>
        public static bool IsTransactionalSafetyEnabled()
        {
            return true;
        }
        
        public static bool IsAllowReadWhileWrite()
        {
            return IsEnabled("AllowReadWhileWrite",true); 
        }
        public static bool IsUploadAsyncToCentralEnabled()
        {  
            return IsEnabled("UploadAsyncToCentral",true); 
        }
        public static bool IsUploadAsyncToCentralEnabledOnClient()
        {
            return IsEnabled("UploadAsyncToCentralEnabledOnClient",false); 
        }
        public static bool IsPurgeOldDataVersionsEnabled()
        {
            return IsEnabled("PurgeOldDataVersions", true);
        }        
        public static bool IsKeepLocalServerCacheOnCoHostedServersEnabled()
        {
            return IsEnabled("KeepLocalServerCacheOnCoHostedServers", false);
        }
        public static bool IsUploadDataInChunksEnabled()
        {
            return IsEnabled("UploadDataInChunksEnabled", true);       // default to Chunks Enabled... 
        }
        
        /// <summary>
        /// Matches the key case-insensitively without trimming, and the last matching line wins.
        /// For example, "PurgeOldDataVersions=0" gives false and any nonzero number gives true. A
        /// line with nothing before '=' ends the scan with the value found so far. Any error, such
        /// as a matching line with no '=' or a non-numeric value, is swallowed and also returns the
        /// value found so far.
        /// </summary>
        public static bool IsEnabled(string strServerOption, bool bReturnEnabledIfServerOptionNotPresent)
        {
            TextReader tr = null;
            bool bEnabled = bReturnEnabledIfServerOptionNotPresent;

            try {
                String strServerDebugModeFile = System.IO.Path.Combine(
            ServerDebugFileLocation, gStrServerDebugModeFileName);
                if (!File.Exists(strServerDebugModeFile)) return bEnabled;  // default if no directive...

                tr = new StreamReader(strServerDebugModeFile);

                string strLine = null;
                while ((strLine = tr.ReadLine()) != null)
                {
                    if (!string.IsNullOrEmpty(strLine))
                    {
                        string[] strServerOptionLine = strLine.Split('=');
                        if (string.IsNullOrEmpty(strServerOptionLine[0])) return bEnabled;
                        if (strServerOptionLine[0].Equals(strServerOption,StringComparison.InvariantCultureIgnoreCase))
                        {
                            int	i = Convert.ToInt32(strServerOptionLine[1]);
                            bEnabled = Convert.ToBoolean(i);
                        }
                    }
                }

            }catch( Exception )
            {
            }finally{
                 // The reader is closed on every path, including the early return inside the loop
                 // and swallowed errors.
                 if (tr != null) tr.Close(); 
            }   // default to whatever...
            return bEnabled;
        }

        /// <summary>
        /// Turns the assembly's CodeBase URI into a file path, unescaping sequences such as %20,
        /// and returns that path's directory.
        /// </summary>
        static string ServerDebugFileLocation
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);
            }
        }
    }
}
