/*
 * Connects as a client to a named pipe on the local machine, waits until that pipe exists, and
 * builds a new connection whenever the server closes it. Each incoming string is acknowledged.
 * Strings containing "{" are parsed as JSON into a PiperMessage and stored in a dictionary keyed
 * by Task; other strings are compared with fixed command names that raise static events or roll
 * the log. SendMessageGetAnswerAsync makes Task unique, writes the message, then polls that same
 * dictionary once a second for an entry under the new key. Notification messages show a balloon
 * tip, and muteable ones are throttled per message text.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Easy.Logger.Interfaces;
using Clifton.Core.Pipes;
using Newtonsoft.Json;
using System.Threading;
using System.Windows.Forms;

namespace PageControlSpoolMonitor
{
    public class PipeClient
    {
        private Easy.Logger.Interfaces.IEasyLogger logger;
        private ILogService logService = Easy.Logger.Log4NetService.Instance;

        /// <summary>
        /// Filled by the receive handler and drained by SendMessageGetAnswerAsync, which removes
        /// its own key once found; if a Task key is already present, the later message is not
        /// stored.
        /// </summary>
        private ConcurrentDictionary<string, PiperMessage> receivedMessages = new ConcurrentDictionary<string, PiperMessage>();
        private Clifton.Core.Pipes.ClientPipe clientPipe;

        /// <summary>
        /// Its token is passed to Task.Run in CreateClient, and it is cancelled and replaced each
        /// time the pipe closes.
        /// </summary>
        private CancellationTokenSource cts;

        public PipeClient(string pipeName)
        {
            logger = logService.GetLogger("PiperClient");
            logger.Info("I am in PiperClient!");
            PipeName = pipeName;

            // Must be created before CreateClient, which reads cts.Token.
            cts = new CancellationTokenSource();
            CreateClient(PipeName);
        }

        private void CreateClient(string PipeName)
        {
            // "." names the local machine for named pipes.
            clientPipe = new ClientPipe(".", PipeName, p => p.StartStringReaderAsync());
            clientPipe.DataReceived += ClientPipe_DataReceived;
            clientPipe.PipeClosed += ClientPipe_PipeClosed;
            // Runs in the background so the constructor returns at once; the loop checks for the
            // pipe every 3 seconds and blocks a pool thread while it waits.
            Task.Run(() =>
            {
                while (NamedPipeCheck.NamedPipeDoesNotExist(PipeName))
                {
                    Task.Delay(3000).Wait();
                }

                logger.Trace($"{ PipeName } pipe maybe exists!{NamedPipeCheck.NamedPipeDoesNotExist(PipeName)}");
                clientPipe.Connect();
            }, cts.Token);
        }


        /// <summary>
        /// Cancels the old token, then builds a new ClientPipe in the same field with fresh
        /// handlers and the same pipe name.
        /// </summary>
        private void ClientPipe_PipeClosed(object sender, EventArgs e)
        {
            cts.Cancel();
            logger.Warn("Pipe server disconnected. Creating new connection.");
            cts = new CancellationTokenSource();
            CreateClient(PipeName);
        }


        public static event EventHandler ShutdownReceivedEvent;
        public static event EventHandler CreateAndShowReceived;

        private void ClientPipe_DataReceived(object sender, PipeEventArgs e)
        {
            logger.Info("Pipe data received: " + e.ToString() + " " + e.String);
            clientPipe.WriteString("Message received!");

            // Any string containing "{" takes the JSON path, even if it is also one of the plain
            // commands below.
            if (e.String.Contains("{"))
            {
                PiperMessage pmsg = JsonConvert.DeserializeObject<PiperMessage>(e.String,
                    new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                if (!receivedMessages.ContainsKey(pmsg.Task))
                {
                    receivedMessages.TryAdd(pmsg.Task, pmsg);
                }

                if (pmsg.Task == "LocalDbSaved")
                {
                    logger.Warn("LocalDbEvent not implemented in SpoolerMonitorUI");
                }

                // For notifications, Data itself holds a second JSON document describing a
                // UIMessage.
                if (pmsg.Task == "NotificationMessage")
                {
                    UIMessage Msg = JsonConvert.DeserializeObject<UIMessage>(pmsg.Data);
                    if (Msg.Muteable)
                    {
                        if (Program.ShownMutableNotifications.ContainsKey(Msg.Message))
                        {
                            // Example: a muteable message first shown at 10:00 is dropped until
                            // 13:00; at exactly 13:00 the comparison is false, so it is shown and
                            // its timestamp is reset.
                            if (Program.ShownMutableNotifications[Msg.Message].AddHours(3) > DateTime.Now)
                            {
                                return;
                            }
                            else
                            {
                                Program.ShownMutableNotifications[Msg.Message] = DateTime.Now;
                            }
                        }
                        else
                        {
                            Program.ShownMutableNotifications.Add(Msg.Message, DateTime.Now);
                        }
                    }
                    // Text comes from UIMessages.UiStrings, keyed by Msg.Message; 60_000 is the
                    // timeout in milliseconds.
                    Program.notifyIcon1.ShowBalloonTip(60_000,
                        "Page Control Spool Monitor",
                        UIMessages.UiStrings[Msg.Message],
                        ToolTipIcon.Warning
                        );
                }
            }
            else
            {
                // Exact matches only; unrecognised plain strings are ignored. The static events
                // are raised with a null sender.
                if (e.String == "ShutdownSpoolMonitor")
                {
                    ShutdownReceivedEvent?.Invoke(null, EventArgs.Empty);
                }
                else if (e.String == "SpoolMonitorSecondInteractiveInstanceTryCreateAndShow")
                {
                    CreateAndShowReceived?.Invoke(null, EventArgs.Empty);
                }
                else if(e.String == "LogRoll")
                {
                    Program.CallRollEvent(this, EventArgs.Empty);
                    logger.Info("Log rolled!");
                }
            }
        }

        public string PipeName { get; set; }

        /// <summary>
        /// Raw write with no reply tracking; use SendMessageGetAnswerAsync when an answer is
        /// needed.
        /// </summary>
        public async Task SendMessage(string Message)
        {
            
            await clientPipe.WriteString(Message).ConfigureAwait(false);
        }

        public async Task<PiperMessage> SendMessageGetAnswerAsync(PiperMessage pm, int TimeOutSeconds)
        {
            // Changes the caller's Task by appending a random number from 0 to 999999, seeded from
            // a new GUID hash, so requests of the same kind usually get distinct keys; an answer
            // is only found under this changed key.
            pm.Task = pm.Task + new Random(Guid.NewGuid().GetHashCode()).Next(0, 1000_000);
            
            try
            {
                await SendMessage(JsonConvert.SerializeObject(pm)).ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                logger.Warn("Exception while sending pipe message from UI. MEssage:" + ex.Message);
                // A send failure is returned as Result "exception" with a fixed text instead of
                // being thrown.
                return new PiperMessage() { Result = "exception", Data = "A Spool Monitor felhasználói felülete nem tudott csatlakozni a háttérben futó Spool Monitor Windows Service-hez! Ellenőrizze a Windows beállításokban, hogy fut e a szolgáltatás. Próbálja meg leállítani és újraindítani a Page Control felhasználói felületét. (Zárja be az értesítési területen)"};
            }
            // Loops while the counter is at least 0. Example: 5 gives six checks, each miss
            // followed by a one-second delay, so about six seconds pass before "timeout" is
            // returned.
            while (TimeOutSeconds>=0)
            {
                if (receivedMessages.ContainsKey(pm.Task))
                {
                    PiperMessage retvalue = null;
                    if (receivedMessages.TryGetValue(pm.Task, out retvalue))
                    {
                        // Removes the entry once it has been read, so the key does not stay in the
                        // dictionary.
                        receivedMessages.TryRemove(pm.Task, out _);
                        return retvalue;
                    }
                    else
                    {
                        // Only reached if the entry disappears between ContainsKey and
                        // TryGetValue.
                        return new PiperMessage() { Result = "error", Data = "Hiba történt!" };
                    }

                }
                else
                {
                    TimeOutSeconds--;
                    await Task.Delay(1000);
                }
            }

            return new PiperMessage() { Result = "timeout", Data = "Időtúllépés!"};
        }
    }
    public class DiscoveryReturnedEventArgs : EventArgs
    {
        public PiperMessage ResultPipeMessage { get; set; }
    }
    /// <summary>
    /// Wire format for JSON messages; Task is both the command name and the reply key, and Result
    /// carries status strings such as "timeout".
    /// </summary>
    public class PiperMessage
    {
        public string Task { get; set; }
        public string Data { get; set; }
        public string Result { get; set; }

    }

}
