/*
 * Dapper.Contrib entity for one monitored printer: device id, current and registration names,
 * service, workstation, status, driver, port and monitoring start.
 */
using Dapper.Contrib.Extensions;
using System;

namespace PageControlSpoolMonitor
{
    public class Printer
    {
        /// <summary>
        /// Dapper.Contrib's Key marks Id as database-generated, so inserts leave it out.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public string WindowsDeviceId { get; set; }
        public string CurrentName { get; set; }
        public string NameAtRegistration { get; set; }
        public string ServiceId { get; set; }
        public string WorkstationName { get; set; }
        public int Status { get; set; }
        public DateTime MonitoringStarted { get; set; }
        public string DriverName { get; set; }
        public string PortName { get; set; }
    }
}
