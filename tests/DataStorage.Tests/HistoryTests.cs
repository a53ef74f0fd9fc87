/*
 * Tests ModelHistoryStorage, which keeps a model's version history in a SQLite database inside the
 * model's data folder. The first test writes records through both InsertNewRecord overloads and
 * reads them back by version, in full and as the last record. The second test starts from a table
 * that lacks the size columns and checks that inserting a record adds them.
 */
using System;
using System.Data.SQLite;
using System.IO;
using DataStorage.Data;
using DataStorageDataContract;
using DataStorageUtility;
using Xunit;

namespace DataStorage.Tests
{
    // Model history in SQLite.
    public class HistoryTests
    {
        [Fact]
        public void RecordsAreInsertedAndReadBack()
        {
            // A fresh model name on each run gives an empty data folder, and so a new history
            // database.
            string model = "History" + Guid.NewGuid().ToString("N") + ".rvt";
            string data = DataStorageUtils.getModelDataPathUsingModelPath(model);
            Directory.CreateDirectory(data);
            // The 100 bytes in the data folder and the 20 bytes beside it are the sizes the token
            // overload records, read back below as ModelSize and SupportSize.
            File.WriteAllBytes(Path.Combine(data, "global.1.dat"), new byte[100]);
            File.WriteAllBytes(Path.Combine(DataStorageUtils.getModelStoragePathUsingModelPath(model), "extra.bin"), new byte[20]);

            ModelHistoryStorage.InsertNewRecord(new ServiceModelSessionToken(model, "alice", "host", "op"), "first", new VersionNumber(3, 1), new[] { "a/global.1.dat", "b.rws" });
            ModelHistoryStorage.InsertNewRecord(data, "bob", DateTime.Now.ToString(), null, "second", 4, 0, 7, 8);

            // File names are stored without their folders, and an unknown version gives null.
            Assert.Equal(new[] { "global.1.dat", "b.rws" }, ModelHistoryStorage.GetListOfFilesForAVersion(data, 1));
            Assert.Null(ModelHistoryStorage.GetListOfFilesForAVersion(data, 9));
            ModelHistoryRecord first = ModelHistoryStorage.ReadCompleteRecordForAVersion(data, 1);
            Assert.Equal("alice", first.UserName);
            Assert.Equal("first", first.Comment);
            Assert.Equal(3, first.MajorVersion);
            Assert.Equal(1, first.MinorVersion);
            Assert.Equal(100, first.ModelSize);
            Assert.Equal(20, first.SupportSize);

            // Both records are read back; the last one is the second, numbered 2, and keeps the
            // null file list it was given.
            Assert.Equal(2, ModelHistoryStorage.ReadAllRecords(data, true).Items.Count);
            ModelHistoryRecord last = ModelHistoryStorage.ReadLastRecord(data, false).Items[0];
            Assert.Equal(2, last.VersionNumber);
            Assert.Null(last.ListOfFiles);
            Assert.Equal(0, last.MajorVersion);
            Assert.Equal(8, last.SupportSize);
        }

        [Fact]
        public void AnOlderTableGetsTheSizeColumns()
        {
            string data = TestEnvironment.NewFolder("olddb");
            // The path is quoted so its characters are not taken as connection-string syntax; the
            // using block closes the connection before the insert.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=\"" + Path.Combine(data, DataStorageUtils.ModelDatabaseName()) + "\""))
            {
                connection.Open();
                using (SQLiteCommand create = connection.CreateCommand())
                {
                    // Creates the table without the ModelSize and SupportSize columns, as an older
                    // database would have it.
                    create.CommandText = "CREATE TABLE ModelHistory(VersionNumber INTEGER PRIMARY KEY AUTOINCREMENT, UserName TEXT, Time TEXT, ListOfFiles TEXT, Comment TEXT, MajorVersion INTEGER, MinorVersion INTEGER)";
                    create.ExecuteNonQuery();
                }
            }

            // Inserting into the older table must add the size columns, as the read-back of 5 and
            // 6 shows.
            ModelHistoryStorage.InsertNewRecord(data, "carol", DateTime.Now.ToString(), new[] { "x.dat" }, "upgraded", 1, 0, 5, 6);
            ModelHistoryRecord record = ModelHistoryStorage.ReadLastRecord(data, true).Items[0];
            Assert.Equal("carol", record.UserName);
            Assert.Equal(5, record.ModelSize);
            Assert.Equal(6, record.SupportSize);
        }
    }
}
