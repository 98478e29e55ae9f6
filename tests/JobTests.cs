using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using Newtonsoft.Json.Linq;
using PrinterQueueWatch;
using Xunit;

namespace PageControlSpoolMonitor.Tests
{
    /// <summary>
    /// Printed jobs and printer settings through the monitors Program starts, with the stand-in
    /// spooler and EprcServer.
    /// </summary>
    public class JobTests : IClassFixture<Server>
    {
        readonly Server server;
        readonly int seen;

        public JobTests(Server server)
        {
            server.Use();
            this.server = server;
            // Requests already recorded by earlier tests are counted here and skipped with
            // Skip(seen), so only this test's requests are looked at.
            seen = server.Eprc.Requests.Count;
        }

        /// <summary>
        /// The default 25 seconds leaves room for a server report; the shorter waits are for local
        /// changes.
        /// </summary>
        static void Until(Func<bool> condition, int ms = 25000) => Assert.True(SpinWait.SpinUntil(condition, ms));

        static string Spool(int id, string ext) => Path.Combine(Env.Spooler, "spool", id.ToString("00000") + ext);

        static Printer Monitor(string name, string driver = "Driver P1")
        {
            Env.AddPrinter(name);
            var row = new Printer { CurrentName = name, DriverName = driver, PortName = "USB " + name, Status = 1 };
            row.Id = (int)Repo.InsertPrinter(row);
            // Raising the local database change is what makes Program start a monitor for the new
            // row with status 1, keyed by the row id.
            Program.CallLocalDbChangedEvent(null, "test");
            Assert.True(Env.Program.monitors.ContainsKey(row.Id));
            return row;
        }

        /// <summary>
        /// Pages and copies are expected from this header, 3 and 2, while the user comes from the
        /// .SHD, so the %%For name is not the one reported.
        /// </summary>
        const string PostScript = "%!PS-Adobe-3.0\n%%For: anna\n%%Pages: 3\n%%BeginNonPPDFeature: NumCopies 2\n";

        [Fact]
        public void PrintedJobIsStoredDeletedAndReported()
        {
            Monitor("P1");
            Env.WriteJob(21, "P1", PostScript, "Spooling");
            // Writing the same job again turns the Spooling header into Printed, as a job
            // finishing would.
            Env.WriteJob(21, "P1", PostScript, "Printed");
            Until(() => server.Eprc.Requests.Skip(seen).Any(r => r.Function == "spoolerReport"));
            var sent = (JObject)server.Eprc.Requests.Skip(seen).First(r => r.Function == "spoolerReport").Body["prints"][0];
            Assert.Equal((3, 2, "user", "doc21"), ((int)sent["Pages"], (int)sent["Copies"], (string)sent["User"], (string)sent["DocumentName"]));
            Assert.False(File.Exists(Spool(21, ".SPL")) || File.Exists(Spool(21, ".SHD")));
            // After a report the stored print row is expected to go.
            Until(() => Repo.GetPrints().Count == 0, 5000);
        }

        [Fact]
        public void WithTheServerGoneThePrintStaysForTheNextReport()
        {
            Env.ServerGone();
            Monitor("P1");
            Env.WriteJob(22, "P1", PostScript);
            Until(() => !File.Exists(Spool(22, ".SHD")));
            // Long enough for at least one report attempt to fail, after which the print must
            // still be stored.
            Thread.Sleep(12000);
            Assert.Equal("doc22", Repo.GetPrints().Single().DocumentName);
        }

        static void Sql(string sql)
        {
            using var c = Repo.SimpleDbConnection();
            c.Open();
            c.Execute(sql);
        }

        [Fact]
        public void AJobThatCannotBeStoredStaysInTheQueueForTheNextStart()
        {
            Monitor("P1");
            // With the Prints table renamed the print cannot be stored, so the job files must stay
            // in the queue. They are taken in only once the table is back and the change event
            // starts the monitor again.
            Sql("ALTER TABLE Prints RENAME TO Kept");
            Env.WriteJob(25, "P1", PostScript);
            Thread.Sleep(3000);
            Assert.True(File.Exists(Spool(25, ".SHD")));

            Sql("ALTER TABLE Kept RENAME TO Prints");
            Program.CallLocalDbChangedEvent(null, "test");
            Until(() => server.Eprc.Requests.Skip(seen).Any(r => r.Function == "spoolerReport"));
            Assert.False(File.Exists(Spool(25, ".SHD")));
            Until(() => Repo.GetPrints().Count == 0, 5000);
        }

        [Fact]
        public void JobsPrintedBeforeTheStartAreStoredOnce()
        {
            var submitted = new DateTime(2026, 5, 6, 7, 8, 9);
            Repo.InsertPrint(new Print { Timestamp = submitted, Workstation = "WS", User = "known" });
            Env.AddPrinter("P1");
            // Job 23 matches the stored print by time, workstation WS and user, so it is not
            // stored again and its files stay; job 24 is new and is stored.
            Env.WriteJob(23, "P1", PostScript, user: "known", submitted: submitted);
            Env.WriteJob(24, "P1", PostScript, user: "new");
            Env.ServerGone();
            Monitor("P1");
            Until(() => !File.Exists(Spool(24, ".SHD")));
            Thread.Sleep(1000);
            Assert.Equal(new[] { "known", "new" }, Repo.GetPrints().Select(p => p.User));
            Assert.True(File.Exists(Spool(23, ".SHD")));
        }

        [Fact]
        public void KeepPrintedDocumentsIsKeptOnWhileTheRowIsOne()
        {
            // The stored driver is replaced by the one in the printer file, and
            // KeepPrintedDocuments is switched on while the row's status is 1.
            var row = Monitor("P1", driver: "Old driver");
            Assert.True(Env.Keep("P1"));
            Assert.Equal("Driver P1", Repo.GetPrinter(row.Id).DriverName);

            new PrinterInformation("P1", SpoolerApiConstantEnumerations.PrinterAccessRights.PRINTER_ALL_ACCESS, false).KeepPrintedDocuments = false;
            // Switched off by hand while the row is on, the flag is expected back on within 5
            // seconds; after status 0 it stays off.
            Until(() => Env.Keep("P1"), 5000);

            var stored = Repo.GetPrinter(row.Id);
            stored.Status = 0;
            Repo.UpdatePrinter(stored);
            new PrinterInformation("P1", SpoolerApiConstantEnumerations.PrinterAccessRights.PRINTER_ALL_ACCESS, false).KeepPrintedDocuments = false;
            Thread.Sleep(1500);
            Assert.False(Env.Keep("P1"));
        }

        [Fact]
        public void RenameAndDriverChangeWhileRunningAreStored()
        {
            var row = Monitor("P1");
            row.ServiceId = "S-1";
            Repo.UpdatePrinter(row);
            Program.CallLocalDbChangedEvent(null, "test");
            string file = Path.Combine(Env.Spooler, "printers", "P1.txt");
            // The rename and the driver change arrive in one write; the row must follow both and
            // keep its service id.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Name=P1", "Name=P1 renamed").Replace("DriverName=Driver P1", "DriverName=New driver"));
            Until(() => Repo.GetPrinter(row.Id).CurrentName == "P1 renamed" && Repo.GetPrinter(row.Id).DriverName == "New driver", 5000);
            Assert.Equal("S-1", Repo.GetPrinter(row.Id).ServiceId);

            // Stopping with StopMonitoringButKeepPrinted leaves the flag on under the new name.
            Env.Program.monitors[row.Id].StopMonitoringButKeepPrinted();
            Env.Program.monitors.Clear();
            Assert.True(Env.Keep("P1 renamed"));
        }
    }
}
