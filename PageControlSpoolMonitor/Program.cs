/*
 * Runs the spool monitor as a tray application with no main window. Main prepares the data
 * folders, logging and local database. Start then creates a hidden control whose thread serves as
 * the UI thread, opens the pipes, starts the monitors and the WhatsUp loop. Application.Run keeps
 * the message loop going until Exit. Static members hold state that other classes read or raise:
 * the lock flag, service status, notify icon and events. The monitors dictionary, keyed by printer
 * row id, is changed by SyncMonitors and Exit, each run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Easy.Logger.Interfaces;
using log4net;
using PrinterQueueWatch;
using Settings = PageControlSpoolMonitor.Properties.Settings;

namespace PageControlSpoolMonitor
{
    /// <summary>
    /// The tray program: starts the local database, the pipes, one SpoolMonitor per monitored
    /// printer and the WhatsUp loop, and shows the device list on request.
    /// </summary>
    public class Program
    {
        public const string SpoolMonitorPipeName = "PageControlSpoolMonitorPipe";
        public const string UpdaterPipeName = "PageControlUpdaterPipe";

        public static NotifyIcon notifyIcon1;
        public static Dictionary<string, DateTime> ShownMutableNotifications = new Dictionary<string, DateTime>();
        /// <summary>
        /// DevListForm refuses and reverts an edit while this is true.
        /// </summary>
        public static bool ToogleLock = false;
        public static ServiceStatus serviceStatus = new ServiceStatus();
        public static PipeServer pipeServer;

        /// <summary>
        /// CallRollEvent exists because an event can be invoked only from inside its declaring
        /// class.
        /// </summary>
        public static event EventHandler RollEvent;
        public static event EventHandler<string> LocalDbChangedEvent;

        public static void CallRollEvent(object sender, EventArgs e)
        {
            RollEvent?.Invoke(sender, e);
        }

        public static void CallLocalDbChangedEvent(object sender, string reason)
        {
            LocalDbChangedEvent?.Invoke(sender, reason);
        }

        private static readonly IEasyLogger logger = Easy.Logger.Log4NetService.Instance.GetLogger("Program");

        public WhatsUpper wa;
        internal readonly Dictionary<int, SpoolMonitor> monitors = new Dictionary<int, SpoolMonitor>();
        /// <summary>
        /// Cancelled by Exit; it cuts short both an ask in progress and the wait between asks.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Stands in for a main form: its window handle lets OnUiThread post work to the message
        /// loop of the thread that created it.
        /// </summary>
        private Control ui;
        private DevListForm devListForm;

        public Program()
        {
            // The event is static and may be raised from any thread, so SyncMonitors is always
            // posted to the UI thread.
            LocalDbChangedEvent += (s, reason) => OnUiThread(SyncMonitors);
        }

        [STAThread]
        static void Main()
        {
            // Data lives under the machine-wide application data folder. CreateDirectory does
            // nothing for a folder that already exists, so this is safe on every start.
            string dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Rendes\\SpoolMonitor\\";
            foreach (string folder in new[] { "logs", "serviceLogs", "UIlogs" })
            {
                Directory.CreateDirectory(dataFolder + folder);
            }
            log4net.Config.XmlConfigurator.Configure();
            ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = EprcAPIShared.loglevelDictionary[Settings.Default.loglevel];
            ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
            logger.Info("Page Control Spool Monitor starting.");
            Repo.CreateLocalDb();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var program = new Program();
            program.Start();
            // Runs without a form; the loop ends only when Exit calls Application.Exit.
            Application.Run();
        }

        private void Start()
        {
            ui = new Control();
            ui.CreateControl();
            // Reading Handle forces the window handle to exist now. Without a handle
            // InvokeRequired is false, and OnUiThread would run every action on the calling
            // thread.
            _ = ui.Handle;

            pipeServer = new PipeServer(SpoolMonitorPipeName);
            wa = new WhatsUpper(new PipeClient(UpdaterPipeName));

            SyncMonitors();
            // Pipe events may arrive on another thread, so both are posted to the UI thread. A
            // shutdown through the pipe calls Exit(false), which leaves KeepPrintedDocuments on.
            PipeClient.ShutdownReceivedEvent += (s, e) => OnUiThread(() => Exit(false));
            PipeClient.CreateAndShowReceived += (s, e) => OnUiThread(ShowDevList);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Device list", null, (s, e) => ShowDevList());
            menu.Items.Add("Exit", null, (s, e) => Exit(true));
            notifyIcon1 = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "Page Control Spool Monitor",
                ContextMenuStrip = menu,
                Visible = true
            };
            notifyIcon1.DoubleClick += (s, e) => ShowDevList();

            // The loop's task is not awaited. It resumes on the UI thread between awaits and ends
            // when cts is cancelled.
            _ = WhatsUpLoopAsync();
        }

        private void OnUiThread(Action action)
        {
            // Before the handle exists, or when already on the UI thread, the action runs at once
            // on the calling thread.
            if (ui != null && ui.InvokeRequired)
                ui.BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// Brings the running monitors in line with the printer table: one for each row with
        /// Status 1 that the spooler has, none for the others. A running monitor keeps the row it
        /// was started with and writes it back on a rename, so each one still monitored is
        /// restarted with the row as stored now.
        /// </summary>
        internal void SyncMonitors()
        {
            List<Printer> printers = Repo.GetPrinters();
            // A null table leaves the running monitors as they are.
            if (printers == null)
            {
                return;
            }
            var monitored = printers.Where(p => p.Status == 1).ToDictionary(p => p.Id);
            // The keys are copied first, since removing entries while enumerating the dictionary
            // would throw.
            foreach (int id in monitors.Keys.ToList())
            {
                if (monitored.ContainsKey(id))
                    monitors[id].StopMonitoringButKeepPrinted();
                else
                    monitors[id].StopMonitoring();
                monitors.Remove(id);
            }
            // Rows are matched to installed printers by CurrentName. A row whose printer is gone
            // is logged and skipped, and is tried again at the next sync.
            var installed = new PrintServer().Printers.Cast<PrinterInformation>().ToList();
            foreach (Printer row in monitored.Values.Where(p => !monitors.ContainsKey(p.Id)))
            {
                PrinterInformation info = installed.FirstOrDefault(i => i.PrinterName == row.CurrentName);
                if (info == null)
                {
                    logger.Warn("Monitored printer is not installed: " + row.CurrentName);
                    continue;
                }
                monitors.Add(row.Id, new SpoolMonitor(info, row, this));
            }
        }

        private async Task WhatsUpLoopAsync()
        {
            while (true)
            {
                serviceStatus.WhatsupRunning = true;
                string result = await wa.WhatsUpAskAsync(this, cts);
                serviceStatus.WhatsupRunning = false;
                // "CANCELED" is the only result that ends the loop; any other result is followed
                // by a wait.
                if (result == "CANCELED")
                {
                    serviceStatus.NextWhatsupTime = null;
                    return;
                }
                // The setting is read each round, so a changed frequency applies from the next
                // wait: whatsUpFrequency 60 waits one minute.
                TimeSpan wait = TimeSpan.FromSeconds(Settings.Default.whatsUpFrequency);
                serviceStatus.NextWhatsupTime = DateTime.Now + wait;
                notifyIcon1.Text = "Page Control Spool Monitor\nServer: " + (serviceStatus.ServerOk ? "OK" : "-")
                    + " Password: " + (serviceStatus.AuthOk ? "OK" : "-");
                // ContinueWith swallows the cancellation, so Cancel ends the wait early without an
                // exception. The loop then asks again with the cancelled token.
                await Task.Delay(wait, cts.Token).ContinueWith(t => { });
            }
        }

        private void ShowDevList()
        {
            // A closed form is disposed, so a new one is made; otherwise the open one is brought
            // to the front.
            if (devListForm == null || devListForm.IsDisposed)
            {
                devListForm = new DevListForm();
            }
            devListForm.Show();
            devListForm.Activate();
        }

        /// <summary>
        /// Exit from the menu turns KeepPrintedDocuments off (StopMonitoring); ShutdownSpoolMonitor
        /// from the pipe leaves it on.
        /// </summary>
        private void Exit(bool turnOffKeepPrinted)
        {
            foreach (SpoolMonitor monitor in monitors.Values)
            {
                if (turnOffKeepPrinted)
                    monitor.StopMonitoring();
                else
                    monitor.StopMonitoringButKeepPrinted();
            }
            // Monitors are stopped before the loop is cancelled. The icon is hidden before the
            // message loop ends, so it does not linger in the tray.
            monitors.Clear();
            cts.Cancel();
            notifyIcon1.Visible = false;
            Application.Exit();
        }
    }
}
