/*
 * Exercises Repo against its local database file. It covers building the schema from nothing,
 * round trips of printer and print rows, the exact-match GetPrints lookup, deleting by a list of
 * ids, and upgrading a Printers table of an older layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Xunit;

namespace PageControlSpoolMonitor.Tests
{
    public class RepoTests
    {
        public RepoTests() { Env.Fresh(); }

        [Fact]
        public void NewFileGetsBothTablesAndRowsRoundTrip()
        {
            // Removing the file makes CreateLocalDb build both tables from scratch instead of
            // checking existing ones.
            File.Delete(Repo.DbFile);
            Assert.True(Repo.CreateLocalDb());
            long printerId = Repo.InsertPrinter(new Printer { CurrentName = "P1", Status = 1, ServiceId = "S1" });
            Assert.Equal("S1", Repo.GetPrinter(printerId).ServiceId);

            var when = new DateTime(2026, 3, 4, 5, 6, 7);
            long a = Repo.InsertPrint(new Print { Timestamp = when, Workstation = "WS", User = "anna", Pages = 3, PrinterId = (int)printerId });
            long b = Repo.InsertPrint(new Print { Timestamp = when, Workstation = "WS", User = "bela", Pages = 1 });
            Assert.Equal(3, Repo.GetPrint(a).Pages);
            Assert.Equal(a, Repo.GetPrints(when, "WS", "anna").Single().Id);
            // GetPrints matches timestamp, workstation and user exactly, so a timestamp one second
            // later finds nothing.
            Assert.Empty(Repo.GetPrints(when.AddSeconds(1), "WS", "anna"));

            // Ids with no row are ignored, so deleting b and 999 reports a count of 1.
            Assert.Equal(1, Repo.DeletePrints(new List<long> { b, 999 }));
            Assert.Equal(a, Repo.GetPrints().Single().Id);
        }

        [Fact]
        public void OldNineColumnPrintersTableGetsServiceId()
        {
            using (var c = Repo.SimpleDbConnection())
            {
                c.Open();
                // This rebuilds Printers in the nine-column layout without ServiceId.
                // CreateLocalDb must then add that column to the existing table for ServiceId "X"
                // to read back.
                c.Execute("DROP TABLE Printers; CREATE TABLE Printers (Id INTEGER PRIMARY KEY AUTOINCREMENT, WindowsDeviceId TEXT, CurrentName TEXT, NameAtRegistration TEXT, WorkstationName TEXT, Status INTEGER, MonitoringStarted timestamp, DriverName TEXT, PortName TEXT);");
            }
            Assert.True(Repo.CreateLocalDb());
            long id = Repo.InsertPrinter(new Printer { CurrentName = "Old", ServiceId = "X" });
            Assert.Equal("X", Repo.GetPrinter(id).ServiceId);
        }
    }
}
