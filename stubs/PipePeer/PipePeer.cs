// PipePeer: the sibling services' side of the program's named pipes, over the Clifton.Core.Pipes stand-in.
// "PipePeer server NAME" hosts NAME, as the updater does for the program's PipeClient, and hosts it again after
// each client leaves; "PipePeer client NAME" waits for NAME and connects to it, as the main service does to the
// program's PipeServer. Each line on standard input is sent, each string received is printed on standard output
// (what happens to the pipe goes to standard error). End of input ends it.
using System;
using System.Threading;
using Clifton.Core.Pipes;

namespace PipePeer
{
    public static class Program
    {
        private static BasicPipe pipe;

        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "server" && args[0] != "client"))
            {
                Console.Error.WriteLine("usage: PipePeer server|client NAME");
                return 2;
            }
            if (args[0] == "server")
            {
                Host(args[1]);
            }
            else
            {
                Connect(args[1]);
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    pipe.WriteString(line).Wait();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("not sent: " + ex.GetBaseException().Message);
                }
            }
            pipe.Close();
            return 0;
        }

        private static void Host(string name)
        {
            ServerPipe server = new ServerPipe(name, p => p.StartStringReaderAsync());
            server.Connected += (s, e) => Console.Error.WriteLine("client connected");
            server.DataReceived += Received;
            server.PipeClosed += (s, e) =>
            {
                Console.Error.WriteLine("client left, hosting again");
                Host(name);
            };
            pipe = server;
            Console.Error.WriteLine("hosting " + name);
        }

        private static void Connect(string name)
        {
            ClientPipe client = new ClientPipe(".", name, p => p.StartStringReaderAsync());
            client.DataReceived += Received;
            client.PipeClosed += (s, e) => Console.Error.WriteLine("server left");
            pipe = client;
            new Thread(() =>
            {
                while (NamedPipeCheck.NamedPipeDoesNotExist(name))
                {
                    Thread.Sleep(500);
                }
                client.Connect();
                Console.Error.WriteLine("connected to " + name);
            }) { IsBackground = true }.Start();
        }

        private static void Received(object sender, PipeEventArgs e)
        {
            Console.WriteLine(e.String);
        }
    }
}
