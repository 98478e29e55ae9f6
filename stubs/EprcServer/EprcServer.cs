// Stands in for the EPRC server, the JSON web service that PageControlSpoolMonitor posts to.
// Tasks for whatsUp are typed on standard input (or given to AddTask), one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Request = (string Function, Newtonsoft.Json.Linq.JObject Body);

public class EprcServer
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string prefix;
    private readonly string basePath;
    private readonly string password;
    private readonly Version latestVersion;
    private readonly Queue<string[]> tasks = new Queue<string[]>();
    private readonly List<Request> requests = new List<Request>();
    private int lastTaskId;

    public EprcServer(string prefix, string password, string latestVersion)
    {
        this.prefix = prefix;
        this.password = password;
        this.latestVersion = Version.Parse(latestVersion);
        basePath = new Uri(prefix).AbsolutePath;
        listener.Prefixes.Add(prefix);
    }

    /// <summary>A copy of the POSTs received so far, in order: function name and parsed body.</summary>
    public List<Request> Requests
    {
        get
        {
            lock (requests)
            {
                return new List<Request>(requests);
            }
        }
    }

    public void Start()
    {
        listener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    /// <summary>Queues a task for whatsUp, as a line typed on standard input does.</summary>
    public void AddTask(string line)
    {
        string[] task = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (task.Length == 0 || task[0] == "syncSettings" && (task.Length != 3 || !int.TryParse(task[1], out _) || !int.TryParse(task[2], out _)))
        {
            throw new FormatException("a task is a word, or syncSettings <loglevel> <frequency>");
        }
        lock (tasks)
        {
            tasks.Enqueue(task);
        }
    }

    private void Listen()
    {
        while (listener.IsListening)
        {
            try
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
            catch (Exception)
            {
                // Stop ends GetContext this way.
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        string function = context.Request.Url.AbsolutePath.Substring(basePath.Length);
        int status = 200;
        string answer = "EprcServer";
        try
        {
            if (context.Request.HttpMethod == "POST")
            {
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Console.WriteLine($"<- {function} {Cut(text)}");
                JObject body = JObject.Parse(text);
                lock (requests)
                {
                    requests.Add((function, body));
                }
                answer = Answer(function, body)?.ToString(Formatting.None);
            }
            else if (function != "")
            {
                answer = null;
            }
            if (answer == null)
            {
                status = 404;
                answer = "Not found";
            }
        }
        catch (Exception e)
        {
            status = 500;
            answer = e.Message;
        }
        Console.WriteLine($"-> {function} {status} {Cut(answer)}");
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine("!! " + e.Message);
        }
    }

    private JObject Answer(string function, JObject body)
    {
        if ((string)(body["password"] as JObject)?["password"] != password)
        {
            return new JObject { ["result"] = "Authentication Error!" };
        }
        var answer = new JObject { ["result"] = "OK" };
        switch (function)
        {
            case "whatsUp":
                string[] task;
                lock (tasks)
                {
                    task = tasks.Count > 0 ? tasks.Dequeue() : new[] { "none" };
                }
                answer["soapRequest"] = task[0];
                answer["taskId"] = Interlocked.Increment(ref lastTaskId).ToString();
                if (task[0] == "syncSettings")
                {
                    answer["soapResponseSet"] = new JObject { ["timeshift"] = int.Parse(task[1]), ["frequency"] = int.Parse(task[2]) };
                }
                break;
            case "toggleSpools":
                answer["syncedIds"] = Ids(body["spools"], "Id");
                break;
            case "spoolerReport":
                answer["savedIds"] = Ids(body["prints"], "Id");
                break;
            case "log":
                answer["savedIds"] = Ids(body["logs"], "id");
                break;
            case "clientUpdate":
                answer["update"] = Version.Parse((string)body["version"]) < latestVersion;
                answer["version"] = latestVersion.ToString();
                answer["downloadUrl"] = prefix + "download/" + latestVersion;
                break;
            case "sayRoger":
            case "sayNegative":
            case "fullDump":
            case "controllerData":
            case "notificationFromController":
                break;
            default:
                return null;
        }
        return answer;
    }

    private static JArray Ids(JToken rows, string key)
    {
        return new JArray((rows ?? new JArray()).Select(row => row[key]));
    }

    private static string Cut(string text)
    {
        return text.Length > 300 ? text.Substring(0, 300) + "..." : text;
    }

    public static void Main(string[] args)
    {
        var server = new EprcServer(
            args.Length > 0 ? args[0] : "http://127.0.0.1:8080/api/",
            args.Length > 1 ? args[1] : "@secret",
            args.Length > 2 ? args[2] : "1.0.0");
        server.Start();
        Console.WriteLine("EprcServer listening. Type tasks, one a line.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "")
            {
                continue;
            }
            try
            {
                server.AddTask(line);
                Console.WriteLine("queued: " + line.Trim());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        // Standard input has ended: go on serving until the process is stopped.
        Thread.Sleep(Timeout.Infinite);
    }
}
