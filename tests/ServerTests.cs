/*
 * Drives the program's polling against a local EprcServer. The Server fixture starts one server
 * for the whole class. Each test calls Use, so the database, spooler and settings are new while
 * the server's request log keeps growing. A test queues a task with AddTask and lets
 * WhatsUpAskAsync fetch and run it. It then checks only the requests recorded since it began,
 * including the final sayRoger or sayNegative acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using Newtonsoft.Json.Linq;
using Xunit;
using Settings = PageControlSpoolMonitor.Properties.Settings;

namespace PageControlSpoolMonitor.Tests
{
    /// <summary>
    /// Through IClassFixture, xUnit creates this once for ServerTests and disposes it after the
    /// last test, so a single server serves every test.
    /// </summary>
    public class Server : IDisposable
    {
        public readonly string Url = $"http://127.0.0.1:{Env.FreePort()}/api/";
        public readonly EprcServer Eprc;

        public Server()
        {
            // The password and version here must match what the tests use: Use sets "@secret", and
            // the UpdateClientAsync test expects "2.0.0" back.
            Eprc = new EprcServer(Url, "@secret", "2.0.0");
            Eprc.Start();
        }

        /// <summary>A new database and spooler, and the program's settings pointed at this server.</summary>
        public void Use()
        {
            Env.Fresh();
            Settings.Default.ProxyMode = 1;
            Settings.Default.wsdl_url = Url;
            Settings.Default.password = "@secret";
        }

        public void Dispose() { Eprc.Stop(); }
    }

    /// <summary>
    /// Every WhatsUp task through WhatsUpper.WhatsUpAskAsync against EprcServer.
    /// </summary>
    public class ServerTests : IClassFixture<Server>
    {
        readonly EprcServer eprc;
        /// <summary>
        /// This is the request count when the test started. The shared log still holds earlier
        /// tests' requests, so Sent and Answer skip that many.
        /// </summary>
        readonly int seen;

        public ServerTests(Server server)
        {
            server.Use();
            eprc = server.Eprc;
            seen = eprc.Requests.Count;
        }

        List<(string Function, JObject Body)> Sent(string function) => eprc.Requests.Skip(seen).Where(r => r.Function == function).ToList();

        /// <summary>
        /// Last picks the latest acknowledgement since the test began, and it throws if the program
        /// sent none.
        /// </summary>
        string Answer() => eprc.Requests.Skip(seen).Last(r => r.Function == "sayRoger" || r.Function == "sayNegative").Function;

        async Task<string> Ask(string task)
        {
            // A null task queues nothing, so the poll only asks the server and finds no work.
            if (task != null)
                eprc.AddTask(task);
            return await Env.Program.wa.WhatsUpAskAsync(Env.Program, new CancellationTokenSource());
        }

        static long StorePrint(string user) => Repo.InsertPrint(new Print { User = user, Timestamp = DateTime.Now, Pages = 2 });

        [Fact]
        public async Task SyncSettingsSavesLevelAndFrequency()
        {
            // syncSettings changes the root logger as well as the settings. The finally block puts
            // level 4, frequency 60 and Info back for the other tests.
            var root = ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root;
            try
            {
                await Ask("syncSettings 5 30");
                Assert.Equal((5, 30), (Settings.Default.loglevel, Settings.Default.whatsUpFrequency));
                // Here loglevel 5 ends up as log4net's Debug on the root logger.
                Assert.Equal(Level.Debug, root.Level);
                Assert.Equal("sayRoger", Answer());
            }
            finally
            {
                (Settings.Default.loglevel, Settings.Default.whatsUpFrequency, root.Level) = (4, 60, Level.Info);
            }
        }

        [Fact]
        public async Task SyncDevicesSaysRogerWhenAllPrintersAreSynced()
        {
            Repo.InsertPrinter(new Printer { CurrentName = "A" });
            Repo.InsertPrinter(new Printer { CurrentName = "B" });
            await Ask("syncDevices");
            // Both printer rows go out in a single toggleSpools request.
            Assert.Equal(2, ((JArray)Sent("toggleSpools").Single().Body["spools"]).Count);
            Assert.Equal("sayRoger", Answer());
        }

        [Fact]
        public async Task ReportSendsStoredPrintsAndDeletesTheSavedOnes()
        {
            // With no stored prints, report still answers OK and acknowledges, but it posts no
            // spoolerReport.
            Assert.Equal("OK", await Ask("report"));
            Assert.Empty(Sent("spoolerReport"));
            Assert.Equal("sayRoger", Answer());

            StorePrint("anna");
            StorePrint("bela");
            await Ask("report");
            // Both prints go in one spoolerReport in insertion order, and the stored rows are
            // deleted after sending.
            Assert.Equal(new[] { "anna", "bela" }, Sent("spoolerReport").Single().Body["prints"].Select(p => (string)p["User"]));
            Assert.Empty(Repo.GetPrints());
            Assert.Equal("sayRoger", Answer());
        }

        [Fact]
        public async Task LogSendsRolledFilesAndDeletesTheSavedOnes()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Rendes/SpoolMonitor/";
            foreach (string file in Directory.GetFiles(folder + "serviceLogs"))
                File.Delete(file);
            // Of the two service logs, only the later-named one is kept back unsent and left on
            // disk. The earlier one is sent and then deleted.
            File.WriteAllText(folder + "serviceLogs/service-20261213.log", "old service log");
            File.WriteAllText(folder + "serviceLogs/service-20261214.log", "current service log");
            await Ask("log");
            var sent = Sent("log").SelectMany(r => r.Body["logs"]).Select(l => (string)l["message"]).ToList();
            Assert.Contains("old service log", sent);
            Assert.DoesNotContain("current service log", sent);
            Assert.Equal(new[] { "service-20261214.log" }, Directory.GetFiles(folder + "serviceLogs").Select(Path.GetFileName));
            Assert.Equal(new[] { "SpoolMonitor.log" }, Directory.GetFiles(folder + "logs").Select(Path.GetFileName));
            Assert.Equal("sayRoger", Answer());
        }

        [Fact]
        public async Task UpdateRemovesPrintersWithARepeatedName()
        {
            // When rows share a name, the one with the lowest id survives, and the remaining rows
            // keep their order.
            long first = Repo.InsertPrinter(new Printer { CurrentName = "Same" });
            Repo.InsertPrinter(new Printer { CurrentName = "Same" });
            Repo.InsertPrinter(new Printer { CurrentName = "Other" });
            await Ask("update");
            Assert.Equal(new[] { "Same", "Other" }, Repo.GetPrinters().Select(p => p.CurrentName));
            Assert.Equal(first, Repo.GetPrinters()[0].Id);
            Assert.Equal("sayRoger", Answer());
        }

        [Fact]
        public async Task FullDumpSendsPrintersPrintsAndSettings()
        {
            Repo.InsertPrinter(new Printer { CurrentName = "Dumped" });
            Assert.Equal("OK", await Ask("fullDump"));
            // The dump arrives as a JSON string inside the request body, so it has to be parsed a
            // second time.
            var dump = JObject.Parse((string)Sent("fullDump").Single().Body["dump"]);
            Assert.Equal("Dumped", (string)dump["printers"][0]["CurrentName"]);
            Assert.Equal("sayRoger", Answer());
        }

        [Fact]
        public async Task ControllerDataSendsPlaceAndAddresses()
        {
            Settings.Default.place = "Office 2";
            await Ask("controllerData");
            Assert.Equal("Office 2", (string)Sent("controllerData").Single().Body["place"]);
            Assert.Equal("sayRoger", Answer());
        }

        [Fact]
        public async Task UnknownTaskIsAnsweredNegativeAndNoneDoesNothing()
        {
            // A task the program does not know is acknowledged with sayNegative.
            await Ask("reboot");
            Assert.Equal("sayNegative", Answer());
            int before = eprc.Requests.Count;
            // With nothing queued, only the poll itself reaches the server, and LastWhatsupTask
            // records "none".
            Assert.Equal("OK", await Ask(null));
            Assert.Equal(before + 1, eprc.Requests.Count);
            Assert.Equal("none", Program.serviceStatus.LastWhatsupTask);
        }

        [Fact]
        public async Task WrongPasswordAndServerGoneSetServiceStatus()
        {
            // This password passes the local checks because it starts with @, but the server
            // rejects it. AuthOk is cleared, while ServerOk stays true because the server did
            // answer.
            Settings.Default.password = "@wrong";
            Assert.Equal("Authentication Error!", await Ask(null));
            Assert.False(Program.serviceStatus.AuthOk);
            Assert.True(Program.serviceStatus.ServerOk);

            Env.ServerGone();
            await Ask(null);
            Assert.False(Program.serviceStatus.ServerOk);
        }

        [Fact]
        public async Task ClientInducedReportSendsOnePrint()
        {
            long id = StorePrint("anna");
            // The single print is sent by id and its row is deleted after sending. A second call
            // finds no row, returns the failure text and sends notificationFromController instead.
            Assert.Equal("OK", await Env.Program.wa.ClientInducedReportAsync(id));
            Assert.Equal(id, (long)Sent("spoolerReport").Single().Body["prints"][0]["Id"]);
            Assert.Null(Repo.GetPrint(id));

            Assert.Equal("Cannot get print from localDb", await Env.Program.wa.ClientInducedReportAsync(id));
            Assert.Single(Sent("notificationFromController"));
        }

        [Fact]
        public async Task UpdateClientAsksWhetherTheVersionIsOld()
        {
            // The server and password as the user saved them are the ones it asks with.
            Settings.Default.Save();
            // A version below the server's 2.0.0 is told to update. An equal version is not, and
            // the reply carries the server's version.
            Assert.True((await EprcAPIShared.UpdateClientAsync(new Version(1, 9, 0))).update);
            var current = await EprcAPIShared.UpdateClientAsync(new Version(2, 0, 0));
            Assert.Equal(("OK", false, "2.0.0"), (current.result, current.update, current.version));
        }
    }
}
