/*
 * Keeps a per-model version history in a SQLite table named ModelHistory, one row per saved
 * version with user, time, file list, comment, major and minor version, and sizes. Every public
 * static entry point builds a short-lived instance for the given model data path. The constructor
 * first calls InitDatabase, which under a named mutex creates the database file and table when the
 * file is absent, and then prepares one reusable parameter per column. Each read or write opens
 * its own connection, and SQLite errors are logged and rethrown as
 * DataStorageModelDatabaseException. An insert into a database without the size columns adds those
 * columns through addMissingColumns and is retried once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Data.SQLite;
using DataStorageUtility.Exceptions;using DataStorageDataContract;

namespace DataStorageUtility
{
    public class ModelHistoryStorage
    {
        private string mDbName;
        /// <summary>
        /// mDbPath is the folder holding the history database and mDbName is its file name from
        /// DataStorageUtils.ModelDatabaseName; together they form the connection string.
        /// </summary>
        private string mDbPath;

        /// <summary>
        /// The combined path is wrapped in double quotes inside Data Source, so folder names
        /// containing spaces still work.
        /// </summary>
        private string mConnectionString;

        /// <summary>
        /// Holds one parameter per Columns value, indexed by the enum's integer value, so the array
        /// follows the enum order. The create helpers attach these same objects to a command and
        /// then set their values, so one instance binds them for one command at a time.
        /// </summary>
        private SQLiteParameter[] mParameters;

        //table name for history
        private static string sModelHistoryTableName;

        //column names for history table
        public enum Columns { VersionNumber, UserName, Time, ListOfFiles, Comment, MajorVersion, MinorVersion, ModelSize, SupportSize };

        /// <summary>
        /// SQL text is built once in the static constructor from the Columns names. The version
        /// lookups use a single ? placeholder and the insert uses eight, bound in the order the
        /// parameters are added.
        /// </summary>
        private static string sCmdTxtCreateModelHistoryTable;
        private static string sCmdTxtReadListOfFilesForAVersion;
        private static string sCmdTxtReadCompleteRecordForAVersion;
        private static string sCmdTxtReadAllRecords;
        private static string sCmdTxtReadLastRecord;
        private static string sCmdTxtInsertNewVersionRecord;
        private static string sCmdTxtPragmaTableInfo;
        private static string sCmdTxtAddColumnFormat;

        /// <summary>
        /// Shared by all instances and threads; each InitDatabase call overwrites it with the mutex
        /// fetched for sMutexName.
        /// </summary>
        static Mutex mutexObj;
        /// <summary>
        /// Every InitDatabase call uses this one name, so database creation is serialized on the
        /// same mutex whatever the model path.
        /// </summary>
        static string sMutexName = "CentralModel_HistoryDatabaseInitializationMutex";

        /// <summary>
        /// Never assigned, so it keeps the static default of 0. It is the fallback size in
        /// readRecords and the DEFAULT value of size columns added by addMissingColumns.
        /// </summary>
        static long defaultSize;

        #region Static Methods

        public static void InsertNewRecord(ServiceModelSessionToken sessionToken, string comment, DataStorage.Data.VersionNumber version, string[] listOfFiles)
        {
            // The storage path holds the files being measured; the data path is where the history
            // database lives.
            string pathToModelStorage = DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath);
            String strModelDataPath = DataStorageUtils.getModelDataPathUsingModelPath(sessionToken.ModelPath);
            // Support size is the whole folder size minus the model size. For example, a 1500-byte
            // folder whose model files total 1000 bytes records modelSize 1000 and supportSize
            // 500.
            long modelPlusSupportSize = DataStorageUtils.DirectorySize(new DirectoryInfo(pathToModelStorage));
            long modelSize = DataStorageUtils.ModelSize(pathToModelStorage);

            // Time is stored as the local DateTime.Now text, which readRecords later parses back
            // with DateTime.Parse.
            InsertNewRecord(strModelDataPath, sessionToken.UserName, System.DateTime.Now.ToString(), listOfFiles, comment, version.Major, version.Minor, modelSize, modelPlusSupportSize - modelSize);
        }

        public static void InsertNewRecord(string strModelDataPath, string userName, string time, string[] listOfFiles, string comment, int majorVersion, int minorVersion, long modelSize, long supportSize)
        {
            // Each call builds a new instance, so the constructor's InitDatabase runs before every
            // insert and every read.
            ModelHistoryStorage history = new ModelHistoryStorage(strModelDataPath);
            history.insertNewRecord(userName, time, listOfFiles, comment, majorVersion, minorVersion, modelSize, supportSize);
        }


        /// <summary>
        /// Returns null when the version has no row or its stored file list is empty.
        /// </summary>
        public static string[] GetListOfFilesForAVersion(string strModelDataPath, int versionNumber)
        {
            ModelHistoryStorage history = new ModelHistoryStorage(strModelDataPath);
            return history.getListOfFilesForAVersion(versionNumber);
        }

        /// <summary>
        /// Returns null for an unknown version. More than one row for the number raises
        /// DataStorageModelDatabaseException.
        /// </summary>
        public static ModelHistoryRecord ReadCompleteRecordForAVersion(string strModelDataPath, int versionNumber)
        {
            ModelHistoryStorage history = new ModelHistoryStorage(strModelDataPath);
            return history.readCompleteRecordForAVersion(versionNumber);
        }


        /// <summary>
        /// With allColumns false, records come back without file lists and with major and minor
        /// versions set to 0.
        /// </summary>
        public static ModelHistoryRecords ReadAllRecords(string strModelDataPath, bool allColumns)
        {
            ModelHistoryStorage history = new ModelHistoryStorage(strModelDataPath);
            return history.readAllRecords(allColumns);
        }

        /// <summary>
        /// Returns a collection holding at most the one record with the highest VersionNumber, and
        /// an empty collection for an empty table.
        /// </summary>
        public static ModelHistoryRecords ReadLastRecord(string strModelDataPath, bool allColumns)
        {
            ModelHistoryStorage history = new ModelHistoryStorage(strModelDataPath);
            return history.readLastRecord(allColumns);
        }


        /// <summary>
        /// Creates the history database under strDbPath only when the file is missing, and holds
        /// the mutex for both the check and the creation so that two callers do not both create it.
        /// If no mutex is obtained, it only logs and returns, and the file may still be absent.
        /// </summary>
        public static void InitDatabase(string strDbPath)
        {
            string strModelDatabaseName = DataStorageUtils.ModelDatabaseName();
            string strModelDatabasePath = Path.Combine(strDbPath, strModelDatabaseName);

            mutexObj = DataStorageUtils.getMutexWithGivenName(sMutexName);

            if (mutexObj == null)
            {
                DataStorageUtils.LogMessage("ERROR: Was unable to get mutex with name: " + sMutexName);
                return;
            }

            // WaitOne blocks until the mutex is free. From here the finally block releases it on
            // every path, including the early returns.
            mutexObj.WaitOne();

            try
            {
                // An existing file is taken as already initialized; the table inside it is not
                // checked here.
                if (File.Exists(strModelDatabasePath))
                {
                    //already created
                    return;
                }

                DataStorageUtils.CreateSQLiteFile(strModelDatabasePath);

                //open connection
                string connectionString = "Data Source=\"" + strModelDatabasePath + "\"";

                using (SQLiteConnectionManager conn = new SQLiteConnectionManager(connectionString))
                {
                    //create commands
                    using (SQLiteCommand createTableCommand = conn.Connection.CreateCommand())
                    {
                        // Create ModelHistory table
                        createTableCommand.CommandText = sCmdTxtCreateModelHistoryTable;
                        // CREATE TABLE IF NOT EXISTS makes VersionNumber an AUTOINCREMENT primary
                        // key, so SQLite assigns version numbers in increasing order and does not
                        // reuse them.
                        createTableCommand.ExecuteNonQuery();
                    }

                    return;
                }
            }
            catch (SQLiteException e)
            {
                //error occurred
                if (File.Exists(strModelDatabasePath))
                {
                    // A failed creation deletes the partial file, so the next call finds no file
                    // and tries again instead of treating it as initialized.
                    File.Delete(strModelDatabasePath);
                }
                DataStorageUtils.LogMessage(e);
                // The database path is the message and the SQLite error is the inner exception.
                throw new DataStorageModelDatabaseException(strModelDatabasePath, e);
            }
            finally
            {
                mutexObj.ReleaseMutex();
            }
        }

        /// <summary>
        /// Runs once before the type is first used, so all command texts are ready before any
        /// InitDatabase call or instance. The create statement lists the columns VersionNumber
        /// through SupportSize in enum order.
        /// </summary>
        static ModelHistoryStorage()
        {
            //init
            sModelHistoryTableName = "ModelHistory";
            sCmdTxtCreateModelHistoryTable = string.Format("CREATE TABLE IF NOT EXISTS {0}({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} TEXT, {3} TEXT, {4} TEXT, {5} TEXT, {6} INTEGER, {7} INTEGER, {8} INTEGER, {9} INTEGER)", sModelHistoryTableName, Columns.VersionNumber.ToString(), Columns.UserName.ToString(), Columns.Time.ToString(), Columns.ListOfFiles.ToString(), Columns.Comment.ToString(), Columns.MajorVersion.ToString(), Columns.MinorVersion.ToString(), Columns.ModelSize.ToString(), Columns.SupportSize.ToString());
            sCmdTxtReadListOfFilesForAVersion = string.Format("SELECT ListOfFiles FROM {0} WHERE {1}=?", sModelHistoryTableName, Columns.VersionNumber.ToString());
            sCmdTxtReadCompleteRecordForAVersion = string.Format("SELECT * FROM {0} WHERE {1}=?", sModelHistoryTableName, Columns.VersionNumber.ToString());
            sCmdTxtReadAllRecords = string.Format("SELECT * FROM {0}", sModelHistoryTableName);
            // DESC LIMIT 1 picks the highest version number, which under AUTOINCREMENT is the most
            // recently inserted row.
            sCmdTxtReadLastRecord = string.Format("SELECT * FROM {0} ORDER BY {1} DESC LIMIT 1", sModelHistoryTableName, Columns.VersionNumber.ToString());
            // VersionNumber is left out so SQLite assigns it. The eight ? markers follow the order
            // in which createCmdWithAllParams adds parameters.
            sCmdTxtInsertNewVersionRecord = string.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}) VALUES (?,?,?,?,?,?,?,?)", sModelHistoryTableName, Columns.UserName.ToString(), Columns.Time.ToString(), Columns.ListOfFiles.ToString(), Columns.Comment.ToString(), Columns.MajorVersion.ToString(), Columns.MinorVersion.ToString(), Columns.ModelSize.ToString(), Columns.SupportSize.ToString());
            sCmdTxtPragmaTableInfo = string.Format("PRAGMA table_info({0});", sModelHistoryTableName);
            // The format arguments are table, column name, SQL type and default value, for example
            // "ALTER TABLE ModelHistory ADD COLUMN ModelSize INTEGER DEFAULT 0".
            sCmdTxtAddColumnFormat = "ALTER TABLE {0} ADD COLUMN {1} {2} DEFAULT {3}";
        }

        #endregion

        #region Utility Functions

        /// <summary>
        /// Adds the shared VersionNumber parameter to the command and then sets its value. The
        /// value still reaches the command because the command holds the same parameter object.
        /// </summary>
        void createCmdWithVersionNumberParam(SQLiteCommand sqlCmdWithVersionNumberParam, string cmdTxt, int versionNumber)
        {
            sqlCmdWithVersionNumberParam.CommandText = cmdTxt;

            sqlCmdWithVersionNumberParam.Parameters.Add(mParameters[(int)Columns.VersionNumber]);

            mParameters[(int)Columns.VersionNumber].Value = versionNumber;
        }

        /// <summary>
        /// Sets only the command text; used for SELECT queries that take no parameters.
        /// </summary>
        void createCmdWithNoParam(SQLiteCommand sqlCmdWithVersionNumberParam, string cmdTxt)
        {
            sqlCmdWithVersionNumberParam.CommandText = cmdTxt;
        }

        /// <summary>
        /// The Add calls must follow the INSERT column list, UserName through SupportSize, because
        /// the ? placeholders bind by position.
        /// </summary>
        void createCmdWithAllParams(SQLiteCommand sqlCmdWithAllParam, string cmdTxt, string userName, string time, string listOfFiles, string comment, int majorVersion, int minorVersion, long modelSize, long supportSize)
        {
            sqlCmdWithAllParam.CommandText = cmdTxt;

            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.UserName]);
            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.Time]);
            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.ListOfFiles]);
            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.Comment]);
            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.MajorVersion]);
            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.MinorVersion]);
            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.ModelSize]);
            sqlCmdWithAllParam.Parameters.Add(mParameters[(int)Columns.SupportSize]);

            mParameters[(int)Columns.UserName].Value = userName;
            mParameters[(int)Columns.Time].Value = time;
            mParameters[(int)Columns.ListOfFiles].Value = listOfFiles;
            mParameters[(int)Columns.Comment].Value = comment;
            mParameters[(int)Columns.MajorVersion].Value = majorVersion;
            mParameters[(int)Columns.MinorVersion].Value = minorVersion;
            mParameters[(int)Columns.ModelSize].Value = modelSize;
            mParameters[(int)Columns.SupportSize].Value = supportSize;
        }
        #endregion

        #region Constructors

        private ModelHistoryStorage(string strModelDataPath)
        {
            mDbPath = strModelDataPath;

            mDbName = DataStorageUtils.ModelDatabaseName();

            mConnectionString = "Data Source=\"" + Path.Combine(mDbPath, mDbName) + "\"";

            //init DB, if not available
            InitDatabase(mDbPath);

            //create sql parameters
            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns c in Enum.GetValues(typeof(Columns)))
            {
                mParameters[(int)c] = new SQLiteParameter("@" + c.ToString());
            }
        }
        #endregion

        #region "Insert Record Methods"

        void insertNewRecordNoTryCatch(string userName, string time, string[] listOfFiles, string comment, int majorVersion, int minorVersion, long modelSize, long supportSize)
        {
            // Stores file names only, each followed by '|'. For example, {"C:\m\model.dat",
            // "notes.txt"} becomes "model.dat|notes.txt|". A null array stores an empty string.
            string strListOfFiles = string.Empty;

            if (listOfFiles != null)
            {
                foreach (string strFileName in listOfFiles)
                {
                    strListOfFiles = strListOfFiles + Path.GetFileName(strFileName) + "|";
                }
            }

            // open connection
            using (SQLiteConnectionManager conn = new SQLiteConnectionManager(mConnectionString))
            {
                // begin transaction
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    //create command
                    using (SQLiteCommand insertNewRecordCommand = conn.Connection.CreateCommand())
                    {
                        createCmdWithAllParams(insertNewRecordCommand, sCmdTxtInsertNewVersionRecord, userName, time, strListOfFiles, comment, majorVersion, minorVersion, modelSize, supportSize);

                        // execute command
                        int rowsAffected = insertNewRecordCommand.ExecuteNonQuery();
                        // The insert commits only when exactly one row was affected. Otherwise the
                        // exception leaves the transaction uncommitted when it is disposed.
                        if (rowsAffected != 1)
                        {
                            DataStorageUtils.LogMessage(rowsAffected.ToString() + " rows affected while inserting a new record in ModelHistory table");
                            throw new DataStorageModelDatabaseException("InsertNewRecord() in ModelHistoryStorage");
                        }
                    }

                    //commit
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// An older database without the size columns makes the insert fail with "has no column
        /// named"; the columns are then added and the insert tried once more. Other SQLite errors
        /// are logged and rethrown as DataStorageModelDatabaseException.
        /// </summary>
        void insertNewRecord(string userName, string time, string[] listOfFiles, string comment, int majorVersion, int minorVersion, long modelSize, long supportSize)
        {
            try
            {
                insertNewRecordNoTryCatch(userName, time, listOfFiles, comment, majorVersion, minorVersion, modelSize, supportSize);
            }
            catch (SQLiteException e)
            {
                // The missing-column case is recognized by the message text. The retry path calls
                // addMissingColumns, whose own failures arrive as
                // DataStorageModelDatabaseException and pass through these SQLiteException catches
                // unchanged.
                if(e.Message.Contains("has no column named"))
                {
                    //try to add missing columns
                    try
                    {
                        addMissingColumns();

                        insertNewRecordNoTryCatch(userName, time, listOfFiles, comment, majorVersion, minorVersion, modelSize, supportSize);

                        return;
                    }
                    catch (SQLiteException e2)
                    {
                        // A SQLite failure during the retry is logged and wrapped without an inner
                        // exception, and so is any other SQLite error below.
                        DataStorageUtils.LogMessage(e2);
                        throw new DataStorageModelDatabaseException("InsertNewRecord() in ModelHistoryStorage");
                    }
                }
                DataStorageUtils.LogMessage(e);
                throw new DataStorageModelDatabaseException("InsertNewRecord() in ModelHistoryStorage");
            }
        }
        #endregion

        #region "Read Methods"
        /// <summary>
        /// Counts the matching rows and keeps the last ListOfFiles text read. The row count decides
        /// the result after the connection has closed.
        /// </summary>
        string[] getListOfFilesForAVersion(int versionNumber)
        {
            int rows = 0;
            string strListOfFiles = string.Empty;
            try
            {
                //open connection
                using (SQLiteConnectionManager conn = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand getListOfFilesForAVersionCommand = conn.Connection.CreateCommand())
                    {
                        createCmdWithVersionNumberParam(getListOfFilesForAVersionCommand, sCmdTxtReadListOfFilesForAVersion, versionNumber);

                        // execute command
                        using (SQLiteDataReader reader = getListOfFilesForAVersionCommand.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    rows++;
                                    strListOfFiles = reader["ListOfFiles"].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                DataStorageUtils.LogMessage(e);
                throw new DataStorageModelDatabaseException(versionNumber.ToString(), e);
            }
            // One row: the text is split on '|' and empty pieces are dropped, so "a|b|" yields
            // {"a", "b"}. Zero rows gives null. More than one row throws. A single row whose list
            // is empty falls through to the final null.
            if (rows == 1)
            {
                if (!string.IsNullOrEmpty(strListOfFiles))
                {
                    char[] delimiter = { '|' };

                    return strListOfFiles.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            else if (rows == 0)
            {
                return null;
            }
            else
            {
                DataStorageUtils.LogMessage(rows.ToString() + " rows found while trying to get listOfFiles for versionNumber: " + versionNumber.ToString());
                throw new DataStorageModelDatabaseException(versionNumber.ToString());
            }
            return null;
        }


        /// <summary>
        /// Reuses readRecords with all columns; the count checks run inside the using blocks,
        /// before the connection is disposed.
        /// </summary>
        ModelHistoryRecord readCompleteRecordForAVersion(int versionNumber)
        {
            try
            {
                //open connection
                using (SQLiteConnectionManager conn = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand readCompleteRecordForAVersionCommand = conn.Connection.CreateCommand())
                    {
                        createCmdWithVersionNumberParam(readCompleteRecordForAVersionCommand, sCmdTxtReadCompleteRecordForAVersion, versionNumber);

                        ModelHistoryRecords records = readRecords(readCompleteRecordForAVersionCommand, true);

                        if (records == null || records.Items.Count == 0)
                        {
                            return null;
                        }

                        // VersionNumber is the primary key, so more than one match is treated as a
                        // database error.
                        if (records.Items.Count > 1)
                        {
                            DataStorageUtils.LogMessage(records.Items.Count.ToString() + " rows found while trying to read complete record for versionNumber: " + versionNumber.ToString());                            
                            throw new DataStorageModelDatabaseException(versionNumber.ToString());
                        }

                        return records.Items[0];
                    }
                }

            }
            catch (SQLiteException e)
            {
                DataStorageUtils.LogMessage(e);
                throw new DataStorageModelDatabaseException(versionNumber.ToString(), e);
            }
        }



        /// <summary>
        /// Rows come back in whatever order SQLite returns them for a plain SELECT, with no ORDER
        /// BY.
        /// </summary>
        ModelHistoryRecords readAllRecords(bool allColumns)
        {
            try
            {
                //open connection
                using (SQLiteConnectionManager conn = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand readAllRecordCommand = conn.Connection.CreateCommand())
                    {
                        createCmdWithNoParam(readAllRecordCommand, sCmdTxtReadAllRecords);

                        // execute command
                        return readRecords(readAllRecordCommand, allColumns);
                    }
                }
            }
            catch (SQLiteException e)
            {
                DataStorageUtils.LogMessage(e);
                throw new DataStorageModelDatabaseException("Read all records failed.", e);
            }
        }

        /// <summary>
        /// The LIMIT 1 query gives readRecords at most one row to map.
        /// </summary>
        ModelHistoryRecords readLastRecord(bool allColumns)
        {
            try
            {
                //open connection
                using (SQLiteConnectionManager conn = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand readLastRecordCommand = conn.Connection.CreateCommand())
                    {
                        createCmdWithNoParam(readLastRecordCommand, sCmdTxtReadLastRecord);

                        // execute command
                        return readRecords(readLastRecordCommand, allColumns);
                    }
                }
            }
            catch (SQLiteException e)
            {
                DataStorageUtils.LogMessage(e);
                throw new DataStorageModelDatabaseException("Read last record failed.", e);
            }
        }



        /// <summary>
        /// Maps each row to a ModelHistoryRecord by column name and runs the reader on the caller's
        /// open connection. VersionNumber and Time must parse; otherwise the FormatException
        /// escapes, because the callers catch only SQLiteException.
        /// </summary>
        ModelHistoryRecords readRecords(SQLiteCommand readCommand, bool allColumns)
        {
            ModelHistoryRecords records = new ModelHistoryRecords();

            using (SQLiteDataReader reader = readCommand.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string[] listOfFiles = null;
                        int versionNumber = int.Parse(reader[Columns.VersionNumber.ToString()].ToString());
                        string userName = reader[Columns.UserName.ToString()].ToString();
                        DateTime time = DateTime.Parse(reader[Columns.Time.ToString()].ToString());
                        // With allColumns false the stored file list and version numbers are not
                        // read, so listOfFiles stays null and major and minor are 0.
                        if (allColumns)
                        {
                            string listOfFilesAsAString = reader[Columns.ListOfFiles.ToString()].ToString();
                            if (!string.IsNullOrEmpty(listOfFilesAsAString))
                            {
                                listOfFiles = listOfFilesAsAString.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            }
                        }
                        string comment = reader[Columns.Comment.ToString()].ToString();
                        int majorVersion = allColumns ? Convert.ToInt32(reader[Columns.MajorVersion.ToString()].ToString()) : 0;
                        int minorVersion = allColumns ? Convert.ToInt32(reader[Columns.MinorVersion.ToString()].ToString()) : 0;
                        // Size values start at defaultSize (0). The stored value replaces it when
                        // GetOrdinal returns a non-negative index for the column.
                        long modelSize = defaultSize;
                        int ordinal = reader.GetOrdinal(Columns.ModelSize.ToString());
                        if (ordinal >= 0)
                        {
                            modelSize = Convert.ToInt64(reader[ordinal].ToString());
                        }
                        long supportSize = defaultSize;
                        ordinal = reader.GetOrdinal(Columns.SupportSize.ToString());
                        if (ordinal >= 0)
                        {
                            supportSize = Convert.ToInt64(reader[ordinal].ToString());
                        }

                        //add record;
                        records.Add(new ModelHistoryRecord(versionNumber, userName, time, listOfFiles, comment, majorVersion, minorVersion, modelSize, supportSize));
                    }
                }
            }
            return records;
        }
        #endregion

        #region "Add Missing Columns"

        List<string> addMissingColumns()
        {
            List<string> missing = new List<string>();

            foreach (Columns c in Enum.GetValues(typeof(Columns)))
            {
                missing.Add( c.ToString() );
            }

            try
            {
                using (SQLiteConnectionManager conn = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand cmd = conn.Connection.CreateCommand())
                    {
                        cmd.CommandText = sCmdTxtPragmaTableInfo;
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    if (missing.Contains(reader["name"].ToString()))
                                    {
                                        missing.Remove(reader["name"].ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                DataStorageUtils.LogMessage(e);
                throw new DataStorageModelDatabaseException("", e);
            }

            // ok, so this is where we'll actually be adding columns, and needs to occur in a transaction
            foreach (string c in missing)
            {
                // Each missing column gets its own connection and transaction, so columns added
                // before a later failure stay added.
                try
                {
                    //open connection
                    using (SQLiteConnectionManager conn = new SQLiteConnectionManager(mConnectionString))
                    {
                        // begin transaction
                        using (SQLiteTransaction transaction = conn.BeginTransaction())
                        {
                            //create command
                            using (SQLiteCommand addColumnCommand = conn.Connection.CreateCommand())
                            {
                                var column = (Columns)Enum.Parse(typeof(Columns), c);
                                switch (column)
                                {
                                    // A missing original column means the table is not a known
                                    // layout. The SQLiteException thrown here is caught just below
                                    // and rethrown as DataStorageModelDatabaseException, which
                                    // stops further additions.
                                    case Columns.VersionNumber:
                                    case Columns.UserName:
                                    case Columns.Time:
                                    case Columns.ListOfFiles:
                                    case Columns.Comment:
                                    case Columns.MajorVersion:
                                    case Columns.MinorVersion:
                                        throw new SQLiteException("Expected database to already have column " + column.ToString());
                                    
                                    case Columns.ModelSize:
                                    case Columns.SupportSize:
                                        {
                                            // Only the two size columns can be added, as INTEGER
                                            // with DEFAULT defaultSize, so existing rows read back
                                            // a size of 0.
                                            addColumnCommand.CommandText = string.Format(
                                                sCmdTxtAddColumnFormat, 
                                                sModelHistoryTableName,
                                                c,
                                                "INTEGER",
                                                defaultSize);
                                           
                                            addColumnCommand.ExecuteNonQuery();
                                            break;
                                        }
                                    default:
                                        throw new SQLiteException("Unexpected column " + column.ToString());
                                }

                            }
                            //commit
                            transaction.Commit();
                        }
                    }
                }
                catch (SQLiteException e)
                {
                    DataStorageUtils.LogMessage(e);
                    throw new DataStorageModelDatabaseException("", e);
                }
            }

            // Empty when the table already had every column.
            return missing;
        }
        #endregion
    }
    
}
