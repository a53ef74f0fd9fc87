/*
 * Holds one SQLite connection, opened in the constructor with the caller's connection string, and
 * begins transactions on it. When another connection holds the database lock, starting a
 * transaction is retried every half second. The caller commits or rolls back the transaction it
 * gets. Dispose closes the connection if it is still open.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.Threading;

namespace DataStorageUtility
{
    public class SQLiteConnectionManager : IDisposable
    {
        private SQLiteConnection mSqliteConnection;
        private SQLiteTransaction mSqliteTransaction;

        public SQLiteConnection Connection
        {
            get
            {
                return mSqliteConnection;
            }
        }

        public SQLiteTransaction Transaction
        {
            get
            {
                return mSqliteTransaction; 
            }
        }


        public SQLiteConnectionManager(string connectionString)
        {
            mSqliteConnection = new SQLiteConnection();
            mSqliteConnection.ConnectionString = connectionString;
            mSqliteConnection.Open();
            // Commands on this connection get a one-second default timeout, set only after Open
            // succeeds.
            mSqliteConnection.DefaultTimeout = 1;
        }


        /// <summary>
        /// Loops with no limit while SQLite reports Busy, logging each attempt, so a lock that is
        /// never freed blocks the calling thread. Any other error is rethrown. A connection that is
        /// not open gives null. The new transaction replaces the stored reference.
        /// </summary>
        public SQLiteTransaction BeginTransaction()
        {
            if (mSqliteConnection.State == ConnectionState.Open)
            {
                while (true)
                {
                    try
                    {
                        mSqliteTransaction = mSqliteConnection.BeginTransaction();
                        return mSqliteTransaction;
                    }
                    catch(SQLiteException ex)
                    {
                        if (ex.ResultCode == SQLiteErrorCode.Busy)
                        {
                            DataStorageUtils.LogMessage("SQLite: Cannot acquire lock. Thread " + Thread.CurrentThread.Name + " busy");
                            Thread.Sleep(500);
                        }
                        else
                            throw;
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            else
            {
                return null;
            }
        }
        

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the connection is closed here. The stored transaction is not disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mSqliteConnection != null && mSqliteConnection.State == ConnectionState.Open)
                    mSqliteConnection.Close();
            }
        }

    }
}
