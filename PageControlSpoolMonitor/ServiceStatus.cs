/*
 * Plain data holder for service state: server and authentication results, whether Whatsup runs,
 * its next time and last task.
 */
using System;

namespace PageControlSpoolMonitor
{
    public class ServiceStatus
    {
        public bool ServerOk { get; set; }

        public bool AuthOk { get; set; }

        public bool WhatsupRunning { get; set; }

        public DateTime? NextWhatsupTime { get; set; }

        public string LastWhatsupTask { get; set; }
    }
}
