/*
 * Drives DeviceMgmt's list, toggle, service-id and device-id calls against printer files written
 * through Env and rows written through Repo. Each test then checks what the call returns, what
 * ends up stored and what is in the printer files. The shared Server fixture answers the sync
 * calls, and Env.ServerGone points the program at a port nothing listens on to reach the
 * local-only paths.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PageControlSpoolMonitor.Tests
{
    /// <summary>
    /// The device list and its changes through DeviceMgmt, with the stand-in spooler, WMI and EprcServer.
    /// </summary>
    public class DeviceTests : IClassFixture<Server>
    {
        public DeviceTests(Server server)
        {
            server.Use();
        }

        /// <summary>
        /// Single fails the test when the name is missing from the list or listed twice.
        /// </summary>
        static devListFormEntry Entry(string name) => DeviceMgmt.GetDevListFormEntries(true).Single(e => e.devName == name);

        [Fact]
        public void ListHasStoredRowsFirstThenNewPrintersWithWmiIds()
        {
            Env.AddPrinter("Alpha");
            Env.AddPrinter("Beta", offline: true);
            Env.AddPrinter("Renamed");
            Repo.InsertPrinter(new Printer { CurrentName = "Zeta", Status = 1, ServiceId = "S9" });
            // This row's name is stale but its device id matches the printer file Renamed, so the
            // list is expected to match it by id and store the new name.
            long old = Repo.InsertPrinter(new Printer { CurrentName = "Old name", WindowsDeviceId = "SWD\\PRINTENUM\\{Renamed}" });

            var list = DeviceMgmt.GetDevListFormEntries(true);
            // Stored rows come first: Zeta, then the row matched by id. Printers with no row
            // follow in printer-file order, Alpha before Beta.
            Assert.Equal(new[] { "Zeta", "Renamed", "Alpha", "Beta" }, list.Select(e => e.devName));
            Assert.Equal((true, "S9"), (list[0].status, list[0].serviceId));
            Assert.Equal("SWD\\PRINTENUM\\{Alpha}", list[2].WmiDeviceId);
            Assert.Equal(new[] { "Beta" }, list.Where(e => e.winConnectionStatus == "Offline").Select(e => e.devName));
            Assert.Equal("Renamed", Repo.GetPrinter(old).CurrentName);
        }

        [Fact]
        public async Task ToggleOnAndOffSyncsWithTheServer()
        {
            Env.AddPrinter("Alpha");
            // Switching on is expected to store status 1 with the device id and to set
            // KeepPrintedDocuments in the printer file; switching off clears both.
            var on = await DeviceMgmt.ToggleDeviceAsync(Entry("Alpha"), true);
            Assert.Equal("OK", on.result);
            Assert.Equal((1, "SWD\\PRINTENUM\\{Alpha}"), (Repo.GetPrinter(on.id).Status, Repo.GetPrinter(on.id).WindowsDeviceId));
            Assert.True(Env.Keep("Alpha"));

            var off = await DeviceMgmt.ToggleDeviceAsync(Entry("Alpha"), false);
            Assert.Equal(("OK", on.id), (off.result, off.id));
            Assert.Equal(0, Repo.GetPrinter(on.id).Status);
            Assert.False(Env.Keep("Alpha"));
            // ToogleLock must be released once the calls return.
            Assert.False(Program.ToogleLock);
        }

        [Fact]
        public async Task ToggleWithTheServerGoneIsRevertedAndAMissingPrinterRefused()
        {
            Env.AddPrinter("Alpha");
            long id = Repo.InsertPrinter(new Printer { CurrentName = "Alpha", Status = 0 });
            Env.ServerGone();
            var resp = await DeviceMgmt.ToggleDeviceAsync(Entry("Alpha"), true);
            // With no server answering, the local change is undone, so the row stays at status 0
            // and the printer file keeps KeepPrintedDocuments off.
            Assert.Equal(("NOT OK", "LOCALONLY"), (resp.result, resp.badresult));
            Assert.Equal(0, Repo.GetPrinter(id).Status);
            Assert.False(Env.Keep("Alpha"));

            // A name with no printer file is refused with NOT OK.
            var missing = await DeviceMgmt.ToggleDeviceAsync(new devListFormEntry { devName = "Nowhere" }, true);
            Assert.Equal("NOT OK", missing.result);
            Assert.False(Program.ToogleLock);
        }

        [Fact]
        public async Task ServiceIdIsStoredAndSyncedOrLocalOnly()
        {
            Env.AddPrinter("Alpha");
            // Setting a service id for a printer with no row yet creates one with status 0.
            var resp = await DeviceMgmt.SetServiceIdAsync(Entry("Alpha"), "S1");
            Assert.Equal("OK", resp.result);
            Assert.Equal(("S1", 0), (Repo.GetPrinter(resp.id).ServiceId, Repo.GetPrinter(resp.id).Status));

            Env.ServerGone();
            var local = await DeviceMgmt.SetServiceIdAsync(Entry("Alpha"), "S2");
            Assert.Equal(("NOT OK", "LOCALONLY"), (local.result, local.badresult));
            // The new id is kept locally even though the server could not be told.
            Assert.Equal("S2", Repo.GetPrinter(resp.id).ServiceId);
        }

        [Fact]
        public void DeviceIdForAUniqueNameOnly()
        {
            Env.AddPrinter("O'Neil");
            Assert.Equal("SWD\\PRINTENUM\\{O'Neil}", DeviceMgmt.GetPrinterDeviceId("O'Neil"));
            Assert.Null(DeviceMgmt.GetPrinterDeviceId("Nowhere"));
        }
    }
}
