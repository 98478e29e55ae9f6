/*
 * Builds one Print for a finished job. It finds the job's spool file in the spooler's default
 * folder, reads it to name the printer language, and hands both to PsOrPclFileInfo. The printer
 * row is found by comparing the job's printer name with each row's CurrentName. The row's Id and
 * PortName go into the Print.
 */
using System;
using System.IO;
using System.Linq;
using PrinterQueueWatch;

namespace PageControlSpoolMonitor
{
    /// <summary>
    /// Turns one printed job into a Print row: pages, copies and user from its spool file where
    /// the file tells them, else from the job.
    /// </summary>
    class JobProcessor
    {
        private readonly PrintJob Job;

        public JobProcessor(PrintJob printJob, PrinterMonitorComponent pmc)
        {
            Job = printJob;
        }

        public Print GetJobInfo()
        {
            // The spool file name is the job id padded to five digits: job 42 gives 00042.SPL in
            // the default spool folder.
            string spoolFile = PrintServer.DefaultSpoolDirectory + "\\" + Job.JobId.ToString("00000") + ".SPL";
            string language = GetLanguage(spoolFile);
            var info = new PsOrPclFileInfo(spoolFile, language);
            // A job on a printer missing from the table, or a null table, gives PrinterId 0 and a
            // null PortName.
            Printer printer = Repo.GetPrinters()?.FirstOrDefault(p => p.CurrentName == Job.PrinterName);

            return new Print()
            {
                ThirdPtyGUID = Guid.NewGuid().ToString(),
                Timestamp = Job.Submitted,
                Workstation = Job.MachineName,
                User = Job.UserName,
                PrinterId = printer?.Id ?? 0,
                PortName = printer?.PortName,
                DocumentName = Job.Document,
                Pages = info.Pages ?? Job.TotalPages,
                Copies = info.Copies ?? Job.Copies,
                DocumentDetails = language + (info.User != null ? " " + info.User : "")
            };
        }

        private static string GetLanguage(string spoolFile)
        {
            bool postscript = false, ejl = false;
            // The first PJL language line ends the search at once. The text after the marker, with
            // every = removed and trimmed, is the language.
            foreach (var line in File.ReadLines(spoolFile))
            {
                int at = line.IndexOf(SPLstrings.PJL_LANGUAGE_LINE);
                if (at >= 0)
                {
                    return line.Substring(at + SPLstrings.PJL_LANGUAGE_LINE.Length).Replace("=", "").Trim();
                }
                // PostScript and EJL markers are only remembered. They count only when no PJL
                // language line is found, with PostScript ahead of EJL.
                postscript |= line.Contains(SPLstrings.RAW_POSTSCRIPT);
                ejl |= line.Contains(SPLstrings.EJL_LANGUAGE_LINE);
            }
            return postscript ? SPLstrings.PJL_LANGUAGE_POSTSCRIPT : ejl ? SplSyntaxType.EJL : SPLstrings.PJL_LANGUAGE_UNKNOWN;
        }
    }
}
