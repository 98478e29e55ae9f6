/*
 * Checks the program's pipe traffic in both directions. Messages the updater writes must raise
 * Program's and PipeClient's events, and messages the program sends must reach a connected peer.
 * UpdaterPipe builds one updater server and one program client per test class and waits for the
 * connection. PipeTests write through that pair and wait on events for up to ten seconds, while
 * PipeServerTests builds its own server and client.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Clifton.Core.Pipes;
using Newtonsoft.Json;
using Xunit;

namespace PageControlSpoolMonitor.Tests
{
    /// <summary>
    /// The updater's side, hosted here through the pipes stand-in, with the program's PipeClient
    /// connected to it; one pair for the whole class, as the program keeps one.
    /// </summary>
    public class UpdaterPipe
    {
        public readonly ServerPipe updater;
        public readonly PipeClient client;
        public readonly BlockingCollection<string> received = new BlockingCollection<string>();

        public UpdaterPipe()
        {
            Env.Fresh();
            string name = "updater" + Guid.NewGuid().ToString("N");
            var connected = new ManualResetEventSlim();
            // Every string the updater receives from the program is collected, so replies can be
            // checked later.
            updater = new ServerPipe(name, p => p.StartStringReaderAsync());
            updater.Connected += (s, e) => connected.Set();
            updater.DataReceived += (s, e) => received.Add(e.String);
            client = new PipeClient(name);
            // The client is expected to connect within 10 seconds, or the whole class fails.
            Assert.True(connected.Wait(10000));
        }
    }

    public class PipeTests : IClassFixture<UpdaterPipe>
    {
        readonly ServerPipe updater;
        readonly PipeClient client;
        readonly BlockingCollection<string> received;

        public PipeTests(UpdaterPipe pipe)
        {
            (updater, client, received) = (pipe.updater, pipe.client, pipe.received);
        }

        /// <summary>
        /// The handler is removed again after the wait, whether or not it was raised, so later
        /// tests on the same pipe do not trip it.
        /// </summary>
        bool Raises(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe, string message)
        {
            var raised = new ManualResetEventSlim();
            EventHandler handler = (s, e) => raised.Set();
            subscribe(handler);
            updater.WriteString(message).Wait();
            bool result = raised.Wait(10000);
            unsubscribe(handler);
            return result;
        }

        bool Shown(string message) => Raises(h => PipeClient.CreateAndShowReceived += h, h => PipeClient.CreateAndShowReceived -= h, message);

        [Fact]
        public void ShutdownAndShowRequestsRaiseTheirEvents()
        {
            Assert.True(Raises(h => PipeClient.ShutdownReceivedEvent += h, h => PipeClient.ShutdownReceivedEvent -= h, "ShutdownSpoolMonitor"));
            Assert.True(Shown("SpoolMonitorSecondInteractiveInstanceTryCreateAndShow"));
            // The program's client is expected to answer the updater's messages with this text.
            Assert.Contains("Message received!", received);
        }

        [Fact]
        public void LogRollRollsTheLogFile()
        {
            string log = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Rendes/SpoolMonitor/logs/SpoolMonitor.log";
            string marker = "before roll " + Guid.NewGuid();
            Easy.Logger.Log4NetService.Instance.GetLogger("test").Info(marker);
            Assert.True(Raises(h => Program.RollEvent += h, h => Program.RollEvent -= h, "LogRoll"));
            // Rolling moves the old log, with the marker, to .1 and starts a new file that does
            // not contain it.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(log + ".1") && File.ReadAllText(log + ".1").Contains(marker) && File.Exists(log), 10000));
            Assert.DoesNotContain(marker, File.ReadAllText(log));
        }

        [Fact]
        public void MutableNotificationIsShownOnceInThreeHours()
        {
            // A visible tray icon is set before the notification arrives and disposed at the end.
            Program.notifyIcon1 = new NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };
            Program.ShownMutableNotifications.Clear();
            string note = JsonConvert.SerializeObject(new PiperMessage { Task = "NotificationMessage", Data = "{\"Message\":\"CONNEXP\",\"Muteable\":true}" });
            string show = "SpoolMonitorSecondInteractiveInstanceTryCreateAndShow";

            // Each note is followed by a show request and the test waits for that one. This relies
            // on the messages being handled in order, so the note is handled by the time Shown
            // returns.
            updater.WriteString(note).Wait();
            Assert.True(Shown(show));
            DateTime first = Program.ShownMutableNotifications["CONNEXP"];
            updater.WriteString(note).Wait();
            Assert.True(Shown(show));
            // A second note within three hours leaves the shown time unchanged.
            Assert.Equal(first, Program.ShownMutableNotifications["CONNEXP"]);

            // Moving the shown time four hours back puts it outside the three-hour window, so the
            // next note is shown again and gets a new time.
            Program.ShownMutableNotifications["CONNEXP"] = first.AddHours(-4);
            updater.WriteString(note).Wait();
            Assert.True(Shown(show));
            Assert.True(Program.ShownMutableNotifications["CONNEXP"] > first);
            Program.notifyIcon1.Dispose();
        }

        [Fact]
        public async Task AnswerCarryingTheTaskKeyIsReturnedElseTimeout()
        {
            // This handler stays subscribed. It answers only JSON messages asking for printers,
            // echoing their Task key, so the second request below gets no answer.
            updater.DataReceived += (s, e) =>
            {
                var asked = e.String.Contains("{") ? JsonConvert.DeserializeObject<PiperMessage>(e.String) : null;
                if (asked?.Data == "printers")
                    updater.WriteString(JsonConvert.SerializeObject(new PiperMessage { Task = asked.Task, Result = "OK", Data = "2 printers" }));
            };
            var answer = await client.SendMessageGetAnswerAsync(new PiperMessage { Task = "Discover", Data = "printers" }, 5);
            Assert.Equal(("OK", "2 printers"), (answer.Result, answer.Data));
            // The handler echoes the Task it received, and that only starts with Discover, so the
            // client changes the key before sending.
            Assert.StartsWith("Discover", answer.Task);

            var none = await client.SendMessageGetAnswerAsync(new PiperMessage { Task = "Discover", Data = "nothing" }, 1);
            // With no answer within one second the result is timeout.
            Assert.Equal("timeout", none.Result);
        }
    }

    public class PipeServerTests
    {
        [Fact]
        public async Task SendReachesAConnectedClientAndFailsAtOnceWithNone()
        {
            string name = "service" + Guid.NewGuid().ToString("N");
            var server = new PipeServer(name);
            // With no client connected the send fails at once.
            await Assert.ThrowsAsync<InvalidOperationException>(() => server.SendMessageAsync("LogRoll"));

            var received = new BlockingCollection<string>();
            var mainService = new ClientPipe(".", name, p => p.StartStringReaderAsync());
            mainService.DataReceived += (s, e) => received.Add(e.String);
            mainService.Connect();
            // Sending is retried until the client has connected, for at most 10 seconds.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { server.SendMessageAsync("LogRoll").Wait(); return true; } catch { return false; }
            }, 10000));
            Assert.True(received.TryTake(out string got, 10000));
            Assert.Equal("LogRoll", got);
            mainService.Close();
        }
    }
}
