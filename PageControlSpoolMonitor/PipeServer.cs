using System;
using System.Threading.Tasks;
using Clifton.Core.Pipes;
using Easy.Logger.Interfaces;

namespace PageControlSpoolMonitor
{
    /// <summary>
    /// Hosts the spool monitor's own pipe for the main service, and hosts it again each time the
    /// client leaves.
    /// </summary>
    public class PipeServer
    {
        private readonly IEasyLogger logger = Easy.Logger.Log4NetService.Instance.GetLogger("PipeServer");
        private ServerPipe serverPipe;
        private bool connected;

        public PipeServer(string pipeName)
        {
            PipeName = pipeName;
            CreateServer();
        }

        public string PipeName { get; }

        private void CreateServer()
        {
            connected = false;
            serverPipe = new ServerPipe(PipeName, p => p.StartStringReaderAsync());
            serverPipe.Connected += (s, e) => { connected = true; logger.Info("Pipe client connected to " + PipeName); };
            serverPipe.DataReceived += (s, e) => logger.Info("Pipe data received: " + e.String);
            serverPipe.PipeClosed += (s, e) =>
            {
                logger.Warn("Pipe client disconnected. Hosting " + PipeName + " again.");
                CreateServer();
            };
        }

        /// <summary>
        /// Fails at once when no client is connected, so callers that wait on it do not hang.
        /// </summary>
        public async Task SendMessageAsync(string message)
        {
            if (!connected)
            {
                throw new InvalidOperationException("No client is connected to " + PipeName);
            }
            await serverPipe.WriteString(message).ConfigureAwait(false);
        }
    }
}
