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
