// Stands in for PrinterQueueWatch: the Windows print spooler, kept in the folder SPOOLER_ROOT (default
// <temp>/spooler). printers/*.txt: one printer a file of key=value lines. spool/00012.SPL: a job's data;
// spool/00012.SHD: its key=value lines. To print: write the .SPL, then the .SHD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace PrinterQueueWatch
{
    // A file's key=value lines; a missing key reads as null. The System.Management stand-in uses it too.
    internal class Lines : Dictionary<string, string>
    {
        public static string Root => Environment.GetEnvironmentVariable("SPOOLER_ROOT") ?? Path.Combine(Path.GetTempPath(), "spooler");

        public Lines(string text) : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (var l in (text ?? "").Split('\n').Where(l => l.IndexOf('=') > 0))
                base[l.Substring(0, l.IndexOf('=')).Trim()] = l.Substring(l.IndexOf('=') + 1).Trim();
        }

        public new string this[string key] => TryGetValue(key, out var v) ? v : null;

        public bool Flag(string key) => "True".Equals(this[key], StringComparison.OrdinalIgnoreCase);

        public static string Read(string file)
        {
            try
            {
                return File.ReadAllText(file);
            }
            catch (IOException)
            {
                return null;
            }
        }

        public static List<PrinterInformation> Printers()
        {
            var dir = Path.Combine(Root, "printers");
            return (Directory.Exists(dir) ? Directory.GetFiles(dir, "*.txt") : new string[0]).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new PrinterInformation(f, new Lines(Read(f)))).Where(p => p.Lines["Name"] != null).ToList();
        }
    }

    public static class SpoolerApiConstantEnumerations
    {
        public enum PrinterAccessRights
        {
            PRINTER_ACCESS_USE = 0x8,
            PRINTER_ALL_ACCESS = 0xF000C,
            PrinterAllAccess = PRINTER_ALL_ACCESS
        }
    }

    public class PrintServer
    {
        public static string DefaultSpoolDirectory => Path.Combine(Lines.Root, "spool");

        public PrinterInformationCollection Printers => new PrinterInformationCollection(Lines.Printers());
    }

    public class PrinterInformationCollection : List<PrinterInformation>
    {
        internal PrinterInformationCollection(List<PrinterInformation> printers) : base(printers)
        {
        }
    }

    // One printer file. The properties read it again each time, so they follow a rename.
    public class PrinterInformation : IDisposable
    {
        internal readonly string File;
        internal Lines Lines;

        /// <summary>
        /// The access rights and the last argument are ignored in this stub, which finds the
        /// printer only by its Name line; the library opens a printer handle with the requested
        /// rights.
        /// </summary>
        public PrinterInformation(string printerName, SpoolerApiConstantEnumerations.PrinterAccessRights access, bool x)
        {
            var printer = Lines.Printers().FirstOrDefault(p => p.Lines["Name"] == printerName);
            File = printer?.File ?? throw new ArgumentException("The printer name is invalid: " + printerName);
            Lines = printer.Lines;
        }

        internal PrinterInformation(string file, Lines lines)
        {
            File = file;
            Lines = lines;
        }

        // Keeps the lines last read while the file is missing or half written.
        private Lines Now
        {
            get
            {
                var now = new Lines(Lines.Read(File));
                return Lines = now["Name"] != null ? now : Lines;
            }
        }

        public string PrinterName => Now["Name"];
        public string DriverName => Now["DriverName"];
        public string PortName => Now["PortName"];
        public string ServerName => Environment.MachineName;

        public bool KeepPrintedDocuments
        {
            get => Now.Flag("KeepPrintedDocuments");
            set
            {
                // Written beside and renamed over the file, so a reader never sees it half written.
                System.IO.File.WriteAllLines(File + ".new", System.IO.File.ReadAllLines(File).Where(l => !l.StartsWith("KeepPrintedDocuments", StringComparison.OrdinalIgnoreCase)).Concat(new[] { "KeepPrintedDocuments=" + value }));
                System.IO.File.Replace(File + ".new", File, null);
            }
        }

        /// <summary>
        /// Releases nothing in this stub, which holds no printer handle; the library's Dispose
        /// closes the handle it opened.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public enum PrintJobEventType
    {
        JobAdded,
        JobSet
    }

    public class PrintJob
    {
        internal string Path, Text;  // without extension; the .SHD text last taken in

        public int JobId { get; internal set; }
        public string PrinterName { get; private set; }
        public string Document { get; private set; }
        public string UserName { get; private set; }
        public string MachineName { get; private set; }
        public DateTime Submitted { get; private set; }
        public int TotalPages { get; private set; }
        public int PagesPrinted { get; private set; }
        public int Copies { get; private set; }
        public string StatusDescription { get; private set; }
        public bool Printed => StatusDescription == "Printed";
        public bool Spooling => StatusDescription == "Spooling";

        // Takes in a .SHD's lines; throws when one is malformed.
        internal void Refresh(Lines v)
        {
            int Int(string key) => int.Parse(v[key] ?? "0", CultureInfo.InvariantCulture);
            Submitted = v["Submitted"] == null ? default : DateTime.Parse(v["Submitted"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            TotalPages = Int("TotalPages");
            PagesPrinted = Int("PagesPrinted");
            Copies = Int("Copies");
            Document = v["Document"];
            UserName = v["UserName"];
            MachineName = v["MachineName"];
            StatusDescription = v["Status"];
            PrinterName = v["PrinterName"];
        }

        public void Delete()
        {
            File.Delete(Path + ".SPL");
            File.Delete(Path + ".SHD");
        }
    }

    public class PrintJobEventArgs : EventArgs
    {
        public PrintJobEventType EventType { get; internal set; }
        public PrintJob PrintJob { get; internal set; }
    }

    public class PrinterEventArgs : EventArgs
    {
        public PrinterInformation PrinterInformation { get; internal set; }
    }

    // Reads the watched printer files and the spool folder every 300 ms; events come on a pool thread.
    public class PrinterMonitorComponent : IDisposable
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, string> printerFiles = new Dictionary<string, string>();  // file -> text last seen
        private readonly Dictionary<int, PrintJob> jobs = new Dictionary<int, PrintJob>();
        private Timer timer;

        public event EventHandler<PrintJobEventArgs> JobSet;
        public event EventHandler<PrinterEventArgs> PrinterInformationChanged;

        // A copy, safe to enumerate while jobs come and go.
        public Dictionary<int, PrintJob> PrintJobs
        {
            get
            {
                lock (sync)
                    return new Dictionary<int, PrintJob>(jobs);
            }
        }

        public void AddPrinter(string printerName)
        {
            var file = new PrinterInformation(printerName, SpoolerApiConstantEnumerations.PrinterAccessRights.PRINTER_ACCESS_USE, false).File;
            lock (sync)
                printerFiles[file] = Lines.Read(file);
            Poll(printerName);
            lock (sync)
                timer = timer ?? new Timer(_ => Tick(), null, 300, Timeout.Infinite);
        }

        public void RemovePrinter(string printerName)
        {
            lock (sync)
            {
                foreach (var file in printerFiles.Keys.Where(f => Name(printerFiles[f]) == printerName || Name(Lines.Read(f)) == printerName).ToList())
                    printerFiles.Remove(file);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                printerFiles.Clear();
                jobs.Clear();
                timer?.Dispose();
                timer = null;
            }
        }

        private static string Name(string text) => new Lines(text)["Name"];

        private List<string> Watched() => printerFiles.Values.Select(Name).ToList();

        // One poll at a time: the timer is armed again only when a poll is done.
        private void Tick()
        {
            Poll(null);
            lock (sync)
                timer?.Change(300, Timeout.Infinite);
        }

        // Jobs of quietPrinter (AddPrinter's) are taken in without events.
        private void Poll(string quietPrinter)
        {
            var printerEvents = new List<PrinterEventArgs>();
            var jobEvents = new List<PrintJobEventArgs>();
            lock (sync)
            {
                foreach (var file in printerFiles.Keys.ToList())
                {
                    var text = Lines.Read(file);
                    if (text != printerFiles[file] && Name(text) != null)
                        printerEvents.Add(new PrinterEventArgs { PrinterInformation = new PrinterInformation(file, new Lines(printerFiles[file] = text)) });
                }
                var dir = PrintServer.DefaultSpoolDirectory;
                var present = new HashSet<int>();
                foreach (var shd in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.SHD") : new string[0])
                {
                    if (!int.TryParse(Path.GetFileNameWithoutExtension(shd), out int id) || !present.Add(id))
                        continue;
                    var text = Lines.Read(shd);
                    var lines = new Lines(text);
                    bool added = !jobs.TryGetValue(id, out var job);
                    if ((!added && job.Text == text) || lines["PrinterName"] == null || !Watched().Contains(lines["PrinterName"]))
                        continue;
                    job = job ?? new PrintJob { JobId = id, Path = shd.Substring(0, shd.Length - 4) };
                    try
                    {
                        job.Refresh(lines);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    jobs[id] = job;
                    job.Text = text;
                    if (lines["PrinterName"] != quietPrinter)
                        jobEvents.Add(new PrintJobEventArgs { EventType = added ? PrintJobEventType.JobAdded : PrintJobEventType.JobSet, PrintJob = job });
                }
                foreach (var id in jobs.Keys.Except(present).ToList())
                    jobs.Remove(id);
            }
            // Nothing is raised for a printer no longer watched.
            foreach (var e in printerEvents.Where(e => Watching(e.PrinterInformation.PrinterName)))
                PrinterInformationChanged?.Invoke(this, e);
            foreach (var e in jobEvents.Where(e => Watching(e.PrintJob.PrinterName)))
                JobSet?.Invoke(this, e);
        }

        private bool Watching(string printerName)
        {
            lock (sync)
                return Watched().Contains(printerName);
        }
    }
}
