/*
 * Holds settable properties describing one device: a nullable id, its name, a service id, two
 * status fields, a connection status and WmiDeviceId.
 */
namespace PageControlSpoolMonitor
{
    public class devListFormEntry
    {
        public int? devId { get; set; }
        public string devName { get; set; }
        public string serviceId { get; set; }
        public bool status { get; set; }
        public int statusInt { get; set; }
        public string winConnectionStatus { get; set; }
        public string WmiDeviceId { get; set; }
    }
}
