// Stands in for the Clifton.Core.Pipes library, which no registry serves: named pipes over
// System.IO.Pipes, each string sent whole as a 4-byte length and its UTF-8 bytes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Clifton.Core.Pipes
{
    public class PipeEventArgs : EventArgs
    {
        public string String { get; set; }
    }

    public abstract class BasicPipe
    {
        protected PipeStream pipeStream;
        private int closed;

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler PipeClosed;

        public Task WriteString(string str)
        {
            PipeStream stream = pipeStream;
            try
            {
                if (stream == null || !stream.IsConnected)
                {
                    throw new InvalidOperationException("The pipe is not connected.");
                }
                byte[] data = Encoding.UTF8.GetBytes(str);
                byte[] buffer = BitConverter.GetBytes(data.Length).Concat(data).ToArray();
                return stream.WriteAsync(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public void StartStringReaderAsync()
        {
            new Thread(ReadStrings) { IsBackground = true }.Start();
        }

        private void ReadStrings()
        {
            try
            {
                while (true)
                {
                    byte[] length = ReadBytes(4);
                    if (length == null)
                    {
                        break;
                    }
                    byte[] data = ReadBytes(BitConverter.ToInt32(length, 0));
                    if (data == null)
                    {
                        break;
                    }
                    DataReceived?.Invoke(this, new PipeEventArgs { String = Encoding.UTF8.GetString(data) });
                }
            }
            catch (Exception)
            {
            }
            // Closed before PipeClosed is raised, so that a new server pipe of the same name can start.
            if (Interlocked.Exchange(ref closed, 1) == 0)
            {
                pipeStream.Dispose();
                PipeClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = pipeStream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        public void Close()
        {
            Interlocked.Exchange(ref closed, 1);
            pipeStream?.Dispose();
        }
    }

    public class ClientPipe : BasicPipe
    {
        private readonly NamedPipeClientStream clientStream;
        private readonly Action<BasicPipe> readerStart;

        public ClientPipe(string serverName, string pipeName, Action<BasicPipe> readerStart)
        {
            this.readerStart = readerStart;
            clientStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public void Connect()
        {
            clientStream.Connect();
            pipeStream = clientStream;
            readerStart(this);
        }
    }

    public class ServerPipe : BasicPipe
    {
        public event EventHandler<EventArgs> Connected;

        public ServerPipe(string pipeName, Action<BasicPipe> readerStart)
        {
            NamedPipeServerStream serverStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipeStream = serverStream;
            serverStream.WaitForConnectionAsync().ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    Connected?.Invoke(this, EventArgs.Empty);
                    readerStart(this);
                }
            });
        }
    }

    public static class NamedPipeCheck
    {
        // Looks for the pipe without connecting to it: Windows lists its pipes under \\.\pipe\,
        // Mono and .NET on Unix keep each one as the socket file CoreFxPipe_<name> in the temp folder.
        public static bool NamedPipeDoesNotExist(string pipeName)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return !Directory.GetFiles(@"\\.\pipe\").Any(f => Path.GetFileName(f) == pipeName);
            }
            return !File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName));
        }
    }
}
