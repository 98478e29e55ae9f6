/*
 * Keeps a local SQLite database of printers and print jobs under the machine-wide application data
 * folder, with static calls to create, read, update and delete its rows. CreateLocalDb must run
 * first: it either creates the file with the Prints and Printers tables, or adds the ServiceId
 * column to a Printers table that lacks it. Every data call builds a connection through
 * SimpleDbConnection, opens it, runs one Dapper or Dapper.Contrib call and disposes it, so calls
 * share nothing but the DbFile path. How failures surface differs by method: every read returns
 * null, RemovePrinter and UpdatePrinter return false, InsertPrinter logs and rethrows, and the
 * print writes let exceptions pass unlogged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Dapper;
using Dapper.Contrib.Extensions;
using Easy.Logger;

namespace PageControlSpoolMonitor
{
    public class Repo
    {
        /// <summary>
        /// Rebuilt on each access from the common application data folder; CreateLocalDb builds the
        /// same folder path with its own concatenation, so the two strings must change together.
        /// </summary>
        public static string DbFile => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\SpoolMonitor\\spoolLocal.db";
        /// <summary>
        /// Returns true when the database is ready: a file that exists and holds bytes is kept and
        /// only checked for the ServiceId column, anything else is built from scratch with both
        /// tables.
        /// </summary>
        public static bool CreateLocalDb()
        {
            string sql;
            // A file of zero bytes counts as absent, so the else branch builds it again.
            if (File.Exists(DbFile) && new FileInfo(DbFile).Length > 0)
            {
                using var connection = SimpleDbConnection();
                connection.Open();
                if (connection.Query("PRAGMA table_info('Printers');").AsList().Count < 10)
                {
                    connection.Execute(
                        @"ALTER TABLE Printers  ADD  `ServiceId`    TEXT;");
                }
                return true;
            }
            else
            {
                // CreateDirectory returns without error when the folder already exists, which is
                // the case when an empty file is being rebuilt.
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\SpoolMonitor\\");
                // Makes the database file that the connection below opens, so the tables are
                // written to DbFile.
                SQLiteConnection.CreateFile(DbFile);
                using var connection = SimpleDbConnection();
                connection.Open();
                // Both CREATE TABLE statements sit in one string and run in a single Execute call;
                // an SQL error in either throws rather than leading to the false branch.
                sql = @"CREATE TABLE 'Prints' (
	                    `Id`	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        `ThirdPtyGUID`	TEXT,
	                    `Status`	INTEGER,
	                    `Timestamp`	timestamp,
	                    `Workstation`	TEXT,
	                    `User`	TEXT,
	                    `PrinterId`	INTEGER,
	                    `PortName`	TEXT,
	                    `DocumentName`	TEXT,
	                    `PaperWidth`	INTEGER,
	                    `PaperHeight`	INTEGER,
	                    `Duplex`	INTEGER,
	                    `Copies`	INTEGER,
	                    `Pages`	INTEGER,
	                    `CoverageC`	REAL,
	                    `CoverageM`	REAL,
	                    `CoverageY`	REAL,
	                    `CoverageK`	REAL,
	                    `Color`	INTEGER,
	                    `DocumentDetails`	TEXT
                    );
                    CREATE TABLE 'Printers' (

                        `Id`    INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        `WindowsDeviceId`   TEXT,
	                    `CurrentName`   TEXT,
	                    `NameAtRegistration`    TEXT,
	                    `WorkstationName`   TEXT,
	                    `Status`    INTEGER,
                        `ServiceId`    TEXT,
	                    `MonitoringStarted` timestamp,
	                    `DriverName`    TEXT,
	                    `PortName`  TEXT
                    );
                    ";
                // Execute reports changed rows, and creating tables changes none, so a successful
                // run returns 0 and the method returns true.
                if (connection.Execute(sql) >= 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Only builds the connection object; each caller opens it and disposes it with using. A
        /// constructor error is logged under RepoDbConnection and rethrown.
        /// </summary>
        public static SQLiteConnection SimpleDbConnection()
        {
            try
            {
                return new SQLiteConnection("Data Source=" + DbFile);
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("RepoDbConnection").Warn("Exception in Db connection:" + e.Message);  
                throw;
            }
        }
        /// <summary>
        /// Builds an unopened SQL Server connection from the caller's string, which the caller must
        /// open and dispose; a rejected connection string is logged and rethrown.
        /// </summary>
        public static SqlConnection SqlDbConnection(string connectionString)
        {
            try
            {
                return new SqlConnection(connectionString);
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("RepoDbConnection").Warn("Exception in MsSqlDb connection:" + e.Message);
                throw;
            }
        }
        /// <summary>
        /// An empty table gives an empty list while any error gives null after logging, so callers
        /// can tell the two apart.
        /// </summary>
        public static List<Printer> GetPrinters()
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    var printerList = connection.GetAll<Printer>().AsList();
                    return printerList;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("GetPrinters").Warn("Exception in Db connection:" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Get returns null when no row has this id, so null here means either not found or a
        /// logged error.
        /// </summary>
        public static Printer GetPrinter(long id)
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    var printer = connection.Get<Printer>(id);
                    return printer;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("GetPrinter").Warn("Exception in Db connection:" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Deletes the row matching the printer's key; true only when a row was removed, false when
        /// none matched or an error was logged.
        /// </summary>
        public static bool RemovePrinter(Printer printer)
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    var printerDeleted = connection.Delete(printer);
                    return printerDeleted;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("RemovePrinter").Warn("Exception in Db connection:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns the id the database assigned to the new row. Unlike the other printer calls, an
        /// error is logged and then rethrown, so callers must catch it.
        /// </summary>
        public static long InsertPrinter(Printer printer)
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    var printerId = connection.Insert(printer);
                    return printerId;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("InsertPrinter").Warn("Exception in Db connection:" + e.Message);
                throw;
            }
        }
        /// <summary>
        /// Writes the printer's mapped properties over the stored row with the same key; false
        /// means no row matched or an error was logged.
        /// </summary>
        public static bool UpdatePrinter(Printer printer)
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    var updated = connection.Update(printer);
                    return updated;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("UpdatePrinter").Warn("Exception in Db connection:" + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Loads the whole Prints table into memory in one call; null after a logged error.
        /// </summary>
        public static List<Print> GetPrints()
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    var printList = connection.GetAll<Print>().AsList();
                    return printList;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("GetPrints").Warn("Exception in Db connection:" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// BETWEEN includes both ends, so a job stamped exactly at endTimeStamp is returned; a
        /// start later than the end matches nothing and gives an empty list.
        /// </summary>
        public static List<Print> GetPrints(DateTime startTimeStamp, DateTime endTimeStamp)
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    string query = "SELECT* FROM Prints WHERE Timestamp BETWEEN @startTimestamp AND @endTimestamp";
                    var printList = connection.Query<Print>(query,new {startTimestamp = startTimeStamp, endTimestamp = endTimeStamp}).AsList();
                    return printList;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("GetPrints").Warn("Exception in Db connection:" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// All three values must match exactly, so the timestamp must equal the stored one; several
        /// jobs can share them, hence a list.
        /// </summary>
        public static List<Print> GetPrints(DateTime timeStamp, string workstation, string user)
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    string query = "SELECT * FROM Prints WHERE Timestamp = @timeStamp AND Workstation = @workstation AND User = @user";
                    var printList = connection.Query<Print>(query, new { timeStamp = timeStamp, workstation = workstation, user = user }).AsList();
                    return printList;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("GetPrints").Warn("Exception in Db connection:" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Null both when the id is absent and after a logged error.
        /// </summary>
        public static Print GetPrint(long id)
        {
            try
            {
                using (var connection = SimpleDbConnection())
                {
                    connection.Open();
                    var print = connection.Get<Print>(id);
                    return print;
                }
            }
            catch (Exception e)
            {
                Log4NetService.Instance.GetLogger("GetPrint").Warn("Exception in Db connection:" + e.Message);
                return null;
            }
        }
        /// <summary>
        /// With no try/catch, database errors reach the caller unlogged; on success the new row's
        /// id is returned.
        /// </summary>
        public static long InsertPrint(Print print)
        {
            using (var connection = SimpleDbConnection())
            {
                connection.Open();
                var printID = connection.Insert(print);
                return printID;
            }
        }
        /// <summary>
        /// Also lets exceptions through; false means no row with the print's key was updated.
        /// </summary>
        public static bool UpdatePrint(Print print)
        {
            using (var connection = SimpleDbConnection())
            {
                connection.Open();
                var isUpdated = connection.Update(print);
                return isUpdated;
            }
        }
        /// <summary>
        /// The IN list is built by joining the ids, so [3, 7] gives IN (3,7); longs print only as
        /// digits and minus signs. The returned count of deleted rows can be below ids.Count when
        /// some ids are absent or repeated, since each row is removed once.
        /// </summary>
        public static int DeletePrints(List<long> ids)
        {
            using (var connection = SimpleDbConnection())
            {
                connection.Open();
                string query = @"
                    DELETE FROM Prints WHERE Id IN (" + String.Join(",", ids) + @");
                    ";
                var DeletedIDs = connection.Execute(query);
                return DeletedIDs;
            }
        }
    }
}
