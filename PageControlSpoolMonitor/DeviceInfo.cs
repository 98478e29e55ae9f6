/*
 * Holds the Name, DeviceID, PnpDeviceID and Description read from one WMI Win32_PnPEntity row, set
 * once in the constructor and read-only outside it.
 */
namespace PageControlSpoolMonitor
{
    class DeviceInfo
    {
        public DeviceInfo(string name, string deviceID, string pnpDeviceID, string description)
        {
            Name = name;
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }

        public string Name { get; private set; }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
}
