/*
 * Stores printer registrations and print-job records in a local SQLite file and exposes them
 * through static methods that map rows to Printer and Print objects with Dapper and
 * Dapper.Contrib. CreateLocalDb must run before the other calls: it creates the file and both
 * tables, or brings an existing Printers table up to date. The methods share no state apart from
 * the DbFile path. Every read returns null on failure, RemovePrinter and UpdatePrinter return
 * false, InsertPrinter logs and rethrows, and the print writes and DeletePrints throw unlogged.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using Dapper.Contrib.Extensions;




namespace PageControlSpoolMonitor
{
    /// <summary>
    /// Static helpers over the local SQLite store; each call opens and disposes its own connection.
    /// </summary>
    public class Repo
    {
        

        /// <summary>
        /// Recomputed on every get from the common application data folder; CreateLocalDb builds
        /// that folder path by its own concatenation, so both strings must change together.
        /// </summary>
        public static string DbFile
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\SpoolMonitor\\spoolLocal.db";
            }
        }

        /// <summary>
        /// Returns true once the file holds the tables; schema and SQL errors come out as
        /// exceptions, not as false.
        /// </summary>
        public static bool CreateLocalDb()
        {
            // A zero-length file is treated as missing and recreated along with both tables.
            if (!File.Exists(DbFile) || new FileInfo(DbFile).Length==0)
            {
                // CreateDirectory returns without error for an existing folder, which is the case
                // when a zero-length file is being rebuilt.
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\SpoolMonitor\\");
                // Makes the database file at DbFile before the connection opens it, so the tables
                // below are written into that path.
                SQLiteConnection.CreateFile(DbFile);
                using SQLiteConnection connection = SimpleDbConnection();
                connection.Open();
                // One string holds both statements, and they run in order in a single Execute.
                // Printers is created with ten columns including ServiceId, which is the count the
                // else branch treats as up to date, so a file built here is never altered later.
                var tableCommand = @"CREATE TABLE 'Prints' (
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
                // Execute returns rows changed, and CREATE TABLE changes none; a failure throws.
                return (connection.Execute(tableCommand)>=0);

            }
            else
            {
                // An existing, non-empty file is kept with its rows; at most its Printers table
                // gains a column.
                using var connection = SimpleDbConnection();
                connection.Open();
                // Older databases have nine Printers columns; the tenth, ServiceId, is added in
                // place. Any count of ten or more is left alone.
                var columns = connection.Query("PRAGMA table_info('Printers');").AsList();
                if (columns.Count < 10)
                {
                    // ADD appends ServiceId after the existing columns, and rows already stored
                    // hold null in it.
                    connection.Execute("ALTER TABLE Printers  ADD  `ServiceId`    TEXT;");
                }
                return true;
            }
        }

        /// <summary>
        /// Callers open the result and dispose it, as every method here does with using; a
        /// constructor error is logged under RepoDbConnection and rethrown.
        /// </summary>
        public static SQLiteConnection SimpleDbConnection()
        {

            try
            {
                // Building the connection does not open it, so file errors surface later at Open.
                return new SQLiteConnection("Data Source=" + DbFile);
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("RepoDbConnection").Warn("Exception in Db connection:" + ex.Message);
                throw;
            }

        }

        /// <summary>
        /// Builds an unopened SQL Server connection from the caller's string; the caller opens and
        /// disposes it. A rejected connection string is logged and rethrown.
        /// </summary>
        public static SqlConnection SqlDbConnection(string connectionString)
        {

            try
            {
                return new SqlConnection(connectionString);
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("RepoDbConnection").Warn("Exception in MsSqlDb connection:" + ex.Message);
                throw;
            }

        }

        /// <summary>
        /// Returns null on any failure, not an empty list; callers must tell the two apart.
        /// </summary>
        public static List<Printer> GetPrinters()
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    return connection.GetAll<Printer>().AsList();
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("GetPrinters").Warn("Exception in Db connection:" + ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Null comes back both when no row has this id and after a logged error, so callers cannot
        /// tell these apart from the result.
        /// </summary>
        public static Printer GetPrinter(long id)
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    return connection.Get<Printer>(id);
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("GetPrinter").Warn("Exception in Db connection:" + ex.Message);
                return null;
            }


        }

        /// <summary>
        /// Deletes the row that has the printer's key. True only when a row was removed; false when
        /// none matched or an error was logged.
        /// </summary>
        public static bool RemovePrinter(Printer printer)
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    return connection.Delete<Printer>(printer);
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("RemovePrinter").Warn("Exception in Db connection:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike the other printer methods, failure here is logged and rethrown.
        /// </summary>
        public static long InsertPrinter(Printer printer)
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    // Returns the id SQLite assigned to the new row.
                    return connection.Insert<Printer>(printer);
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("InsertPrinter").Warn("Exception in Db connection:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Overwrites the stored row that has the printer's key with all its mapped properties;
        /// false when nothing matched or after a logged error.
        /// </summary>
        public static bool UpdatePrinter(Printer printer)
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    return connection.Update<Printer>(printer);
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("UpdatePrinter").Warn("Exception in Db connection:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the whole Prints table into memory in one call; null after a logged error, an
        /// empty list for an empty table.
        /// </summary>
        public static List<Print> GetPrints()
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    return connection.GetAll<Print>().AsList();
                }

            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("GetPrints").Warn("Exception in Db connection:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A start later than the end matches nothing and yields an empty list rather than null.
        /// </summary>
        public static List<Print> GetPrints(DateTime startTimeStamp, DateTime endTimeStamp)
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    // BETWEEN is inclusive at both ends.
                    var sql = @"SELECT* FROM Prints WHERE Timestamp BETWEEN @startTimestamp AND @endTimestamp";
                    return connection.Query<Print>(sql, new
                    {
                        startTimestamp = startTimeStamp,
                        endTimestamp = endTimeStamp
                    }).AsList();

                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("GetPrints").Warn("Exception in Db connection:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// All three conditions must hold; several jobs can share them, so a list is returned.
        /// </summary>
        public static List<Print> GetPrints(DateTime timeStamp, string workstation, string user)
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    // Exact equality on Timestamp, so the value must match the stored form
                    // precisely.
                    var sql = @"SELECT * FROM Prints WHERE Timestamp = @timeStamp AND Workstation = @workstation AND User = @user";
                    return connection.Query<Print>(sql, new
                    {
                        timeStamp = timeStamp,
                        workstation = workstation,
                        user = user
                    }).AsList();
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("GetPrints").Warn("Exception in Db connection:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Null means either no row with this id or a logged error.
        /// </summary>
        public static Print GetPrint(long id)
        {
            try
            {
                using (SQLiteConnection connection = SimpleDbConnection())
                {
                    connection.Open();
                    return connection.Get<Print>(id);
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("GetPrint").Warn("Exception in Db connection:" + ex.Message);
                return null;
            }

        }

        /// <summary>
        /// No try/catch: database errors reach the caller unlogged.
        /// </summary>
        public static long InsertPrint(Print print)
        {


            using (SQLiteConnection connection = SimpleDbConnection())
            {
                connection.Open();
                // Returns the id SQLite assigned to the new row.
                return connection.Insert<Print>(print);
            }


        }

        /// <summary>
        /// Exceptions reach the caller unlogged; false means no row had the print's key.
        /// </summary>
        public static bool UpdatePrint(Print print)
        {

            using (SQLiteConnection connection = SimpleDbConnection())
            {
                connection.Open();
                return connection.Update<Print>(print);
            }
        }

        /// <summary>
        /// Returns the number of rows removed. An id that is absent, or listed twice, removes no
        /// further row, so for ids [3, 3, 9] where 9 is absent the result is 1. Errors reach the
        /// caller unlogged.
        /// </summary>
        public static int DeletePrints(List<long> ids)
        {
            using (SQLiteConnection connection = SimpleDbConnection())
            {
                connection.Open();
                // Dapper expands the list into an IN clause; an empty list deletes nothing.
                var count = connection.Execute(
                    @"
                    DELETE FROM Prints WHERE Id IN @ids;
                    ", new { ids = ids }
                    );
                return count;
            }
        }
    }
}
