/*
 * One print job as kept in the local database and posted to the server by spoolerReportAsync.
 * Dapper.Contrib maps it to the Prints table.
 */
using Dapper.Contrib.Extensions;
using System;

namespace PageControlSpoolMonitor
{
    public class Print
    {
        /// <summary>
        /// The key: it is left out of inserted columns and filled with the new row id after Insert.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public string ThirdPtyGUID { get; set; }
        public int Status { get; set; }
        public DateTime Timestamp { get; set; }
        public string Workstation { get; set; }
        public string User { get; set; }
        /// <summary>
        /// 0 when JobProcessor found no printer row whose CurrentName matches the job's printer.
        /// </summary>
        public int PrinterId { get; set; }
        public string PortName { get; set; }
        public string DocumentName { get; set; }
        public int PaperWidth { get; set; }
        public int PaperHeight { get; set; }
        public int Duplex { get; set; }
        public int Copies { get; set; }
        public int Pages { get; set; }
        public double CoverageC { get; set; }
        public double CoverageM { get; set; }
        public double CoverageY { get; set; }
        public double CoverageK { get; set; }
        public int Color { get; set; }
        public string DocumentDetails { get; set; }
    }
}
