using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PageControlSpoolMonitor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PageControlSpoolMonitor.Tests
{
    /// <summary>
    /// What every test starts from: the program's data folders as Main makes them, a new local
    /// database, an empty stand-in spooler and log4net configured from the program's own config.
    /// </summary>
    static class Env
    {
        /// <summary>
        /// Runs once before the first use of Env; the Guid suffixes keep the pipe names unique for
        /// each run.
        /// </summary>
        static Env()
        {
            foreach (string folder in new[] { "logs", "serviceLogs", "UIlogs" })
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Rendes/SpoolMonitor/" + folder);
            log4net.Config.XmlConfigurator.Configure(new FileInfo(typeof(Program).Assembly.Location + ".config"));
            Program.pipeServer = new PipeServer("monitor" + Guid.NewGuid().ToString("N"));
            Program.wa = new WhatsUpper(new PipeClient("updater" + Guid.NewGuid().ToString("N")));
        }

        public static string Spooler;
        public static readonly Program Program = new Program();

        /// <summary>
        /// Monitors are stopped before the database and spooler folder are replaced, so none of
        /// them keeps polling the old ones.
        /// </summary>
        public static void Fresh()
        {
            foreach (SpoolMonitor monitor in Program.monitors.Values)
                monitor.StopMonitoringButKeepPrinted();
            Program.monitors.Clear();
            if (File.Exists(Repo.DbFile))
                File.Delete(Repo.DbFile);
            Repo.CreateLocalDb();
            Spooler = Path.Combine(Path.GetTempPath(), "spooltest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Spooler, "printers"));
            Directory.CreateDirectory(Path.Combine(Spooler, "spool"));
            Environment.SetEnvironmentVariable("SPOOLER_ROOT", Spooler);
        }

        public static void AddPrinter(string name, bool keep = false, bool offline = false)
        {
            // The tripled braces give one literal pair around the name, so Alpha gets
            // DeviceId=SWD\PRINTENUM\{Alpha}.
            File.WriteAllText(Path.Combine(Spooler, "printers", name + ".txt"),
                $"Name={name}\nDriverName=Driver {name}\nPortName=USB {name}\nKeepPrintedDocuments={keep}\nWorkOffline={offline}\nDeviceId=SWD\\PRINTENUM\\{{{name}}}\n");
        }

        public static void WriteJob(int id, string printer, string spl, string status = "Printed", string user = "user", DateTime? submitted = null)
        {
            // Job 21 is written as spool/00021.SPL and spool/00021.SHD.
            string file = Path.Combine(Spooler, "spool", id.ToString("00000"));
            File.WriteAllText(file + ".SPL", spl);
            File.WriteAllText(file + ".SHD", $"PrinterName={printer}\nDocument=doc{id}\nUserName={user}\nMachineName=WS\n"
                + $"Submitted={(submitted ?? new DateTime(2026, 1, 2, 3, 4, id % 60)):s}\nTotalPages=7\nPagesPrinted=7\nCopies=1\nStatus={status}\n");
        }

        public static bool Keep(string name) => new PrinterQueueWatch.PrinterInformation(name, PrinterQueueWatch.SpoolerApiConstantEnumerations.PrinterAccessRights.PRINTER_ACCESS_USE, false).KeepPrintedDocuments;

        public static void ServerGone() => Properties.Settings.Default.wsdl_url = $"http://127.0.0.1:{FreePort()}/api/";

        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which is closed again at once so the
        /// returned address has no listener.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
