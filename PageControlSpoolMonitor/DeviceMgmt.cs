/*
 * Manages the printers shown in the device list form by combining the spooler's installed
 * printers, WMI print devices and the repository's stored Printer rows. GetDevListFormEntries
 * merges these by name and device ID and keeps stored names in step with Windows.
 * ToggleDeviceAsync and SetServiceIdAsync change a printer locally first, then call
 * EprcAPI.toggleSpoolsAsync. They count the change as synced only when the server answers OK and
 * lists the printer's id. Both set Program.ToogleLock while running and clear it before returning.
 */
using Easy.Logger;
using Easy.Logger.Interfaces;
using PrinterQueueWatch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading.Tasks;

namespace PageControlSpoolMonitor
{
    class DeviceMgmt
    {

        private static readonly ILogService logService;
        private static readonly IEasyLogger logger;

        /// <summary>
        /// Runs once before first use, so the static methods that use logger share one instance.
        /// </summary>
        static DeviceMgmt()
        {
            logService = Log4NetService.Instance;
            logger = logService.GetLogger("DeviceMgmt");
        }

        public static string GetPrinterDeviceId(string name)
        {
            ManagementObjectCollection objectCollection = null;
            try
            {
                // Backslashes and single quotes are escaped for the WQL string literal, e.g.
                // O'Brien\Main becomes O\'Brien\\Main. A null name queries for an empty name.
                string escapedName = (name ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"Select * From Win32_PnPEntity Where Name = '" + escapedName + "'"))
                    objectCollection = searcher.Get();

                // Only a single match is used; zero or several entries with this name return null.
                if (objectCollection.Count == 1)
                {
                    var result = (string)objectCollection.OfType<ManagementObject>().FirstOrDefault().GetPropertyValue("DeviceID");
                    objectCollection.Dispose();
                    return result;
                }
                objectCollection.Dispose();
            }
            catch (Exception ex)
            {
                Log4NetService.Instance.GetLogger("DeviceMgmt").Error(ex);
                objectCollection?.Dispose();
            }

            return null;
        }

        public static List<DeviceInfo> GetPrintersFromWmi()
        {
            ManagementObjectCollection objectCollection = null;
            try
            {
                // Matches every PnP entity whose device ID contains PRINTENUM.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"Select * From Win32_PnPEntity Where DeviceId LIKE '%PRINTENUM%'"))
                    objectCollection = searcher.Get();

                // No match returns null rather than an empty list, and so does any exception, so
                // callers check for null.
                if (objectCollection.Count > 0)
                {
                    List<DeviceInfo> result = new List<DeviceInfo>();
                    foreach (ManagementObject queryObj in objectCollection)
                    {
                        
                        var device = new DeviceInfo(
                            (string)queryObj.GetPropertyValue("Name"),
                            (string)queryObj.GetPropertyValue("DeviceId"),
                            (string)queryObj.GetPropertyValue("PnPDeviceId"),
                            (string)queryObj.GetPropertyValue("Description")
                         );
                        result.Add(device);
                    }
                    objectCollection.Dispose();
                    return result;
                }
                objectCollection.Dispose();
            }
            catch (Exception ex)
            {
                Log4NetService.Instance.GetLogger("DeviceMgmt").Error("GetPrintersFromWmi exception. " + ex);
                objectCollection?.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Stores serviceId on the printer's row, or inserts a row built from spooler details if
        /// the entry has no devId, then asks the server to sync. On failure the local change is
        /// kept and badresult is LOCALONLY, or the exception message if something threw.
        /// </summary>
        public async static Task<EprcAPI.ToogleSpoolsDeviceMgmtResponse> SetServiceIdAsync(devListFormEntry devListFormEntry, string serviceId)
        {
            EprcAPI.ToogleSpoolsDeviceMgmtResponse resp = new EprcAPI.ToogleSpoolsDeviceMgmtResponse();
            try
            {

                //Turn on lock so the Form until the sending FromServer request to API is not tooglable
                Program.ToogleLock = true;

                //Try to get Info from WindowsSPool
                using PrinterInformation printer = new PrinterInformation(devListFormEntry.devName, SpoolerApiConstantEnumerations.PrinterAccessRights.PRINTER_ACCESS_USE, false);

                //check if db contains this printer
                if (devListFormEntry.devId != null)
                {
                    //Printer in db contains this printer update it
                    Printer printerInDb = Repo.GetPrinter((int)devListFormEntry.devId);
                    printerInDb.ServiceId = serviceId;
                    resp.id = (int)devListFormEntry.devId;
                    Repo.UpdatePrinter(printerInDb);

                }
                else
                {
                    //insert Printer in db not contains this printer update it
                    resp.id = (int)Repo.InsertPrinter(new Printer()
                    {
                        CurrentName = devListFormEntry.devName,
                        DriverName = printer.DriverName,
                        NameAtRegistration = devListFormEntry.devName,
                        MonitoringStarted = DateTime.Now,
                        PortName = printer.PortName,
                        Status = 0,
                        WorkstationName = printer.ServerName,
                        WindowsDeviceId = devListFormEntry.WmiDeviceId,
                        ServiceId = serviceId
                    });
                }

                logger.Info("Printer ServiceId updated: " + devListFormEntry.devName + " ServiceId: " + serviceId);
                //Trigger a FromServer request
                var triggerResult = await EprcAPI.toggleSpoolsAsync();

                // A missing id in syncedIds counts as failure even when the result is OK, e.g.
                // when the server synced other printers but not this one.
                if (triggerResult.result == "OK" && triggerResult.syncedIds.Contains(resp.id))
                {
                    logger.Info("Device ServiceId sent to server - " + devListFormEntry.WmiDeviceId + " " + devListFormEntry.devName);
                    resp.result = "OK";
                }
                else
                {
                    //There was a problem syncing to the server
                    logger.Error($"Error in toggleSpools request to server! - {devListFormEntry.WmiDeviceId} ServiceId: {serviceId} server result: {triggerResult.result} error: {triggerResult.error} badresult: {triggerResult.badresult}");

                    //Turn off static lock to allow syncFromServer and toggleSpoolsAsync function to run
                    Program.ToogleLock = false;

                    resp.result = "NOT OK";
                    resp.badresult = "LOCALONLY";
                }


            }
            catch (Exception e)
            {
                Program.ToogleLock = false;

                logger.Warn(e.Message);
                resp.result = "NOT OK";
                resp.badresult = e.Message;
            }
            // Cleared here as well as in both failure paths, so the lock is false whenever the
            // method returns.
            Program.ToogleLock = false;
            return resp;
        }

        /// <summary>
        /// Switches monitoring for one printer in order: the keep-printed-documents flag, then the
        /// stored Status (1 monitored, 0 not), then the server sync. If the sync fails, both the
        /// spooler flag and the stored status are reverted and LOCALONLY is returned.
        /// </summary>
        public async static Task<EprcAPI.ToogleSpoolsDeviceMgmtResponse> ToggleDeviceAsync(devListFormEntry devListFormEntry, bool monitored)
        {
            EprcAPI.ToogleSpoolsDeviceMgmtResponse resp = new EprcAPI.ToogleSpoolsDeviceMgmtResponse();

            try
            {

                //Turn on lock so the Form until the sending FromServer request to API is not tooglable
                Program.ToogleLock = true;


                // If the flag can't be set, the user is notified and the thrown exception sends
                // control to the catch. The catch returns NOT OK with the message before any
                // database change.
                if (!ToogleKeepPrintedDocuments(devListFormEntry.devName, monitored))
                {
                    //Print message to user
                    EprcAPI.notificationFromControllerAsync("A KeepPrintedDocument-et nem lehetett bekapcsolni a Formon keresztül! - Admin jog?");
                    Program.ToogleLock = false;
                    throw new Exception("Could not set KeepPrintedDoccuments setting!");
                }

                //Try to get Info from WindowsSPool
                using PrinterInformation printer = new PrinterInformation(devListFormEntry.devName, SpoolerApiConstantEnumerations.PrinterAccessRights.PRINTER_ACCESS_USE, false);


                //check if db contains this printer
                if (devListFormEntry.devId != null)
                {
                    //Printer in db contains this printer update it
                    Printer printerInDb = Repo.GetPrinter((int)devListFormEntry.devId);
                    printerInDb.Status = monitored ? 1 : 0;
                    // MonitoringStarted is reset on each toggle, on or off.
                    printerInDb.MonitoringStarted = DateTime.Now;
                    Repo.UpdatePrinter(printerInDb);
                    resp.id = (int)devListFormEntry.devId;
                }
                else
                {
                    //Printer in db not contains this printer update it
                    resp.id = (int)Repo.InsertPrinter(new Printer()
                    {
                        CurrentName = devListFormEntry.devName,
                        DriverName = printer.DriverName,
                        NameAtRegistration = devListFormEntry.devName,
                        MonitoringStarted = DateTime.Now,
                        PortName = printer.PortName,
                        Status = 1,
                        WorkstationName = printer.ServerName,
                        WindowsDeviceId = devListFormEntry.WmiDeviceId
                    });
                }

                logger.Info("Printer status updated: " + devListFormEntry.devName + " " + monitored);
                //Trigger a FromServer request
                var triggerResult = await EprcAPI.toggleSpoolsAsync();

                if (triggerResult.result == "OK" && triggerResult.syncedIds.Contains(resp.id))
                {
                    logger.Info("Device toggled - " + devListFormEntry.WmiDeviceId + " statusInt: " + Repo.GetPrinter(resp.id).Status);
                    resp.result = "OK";
                }
                else
                {
                    //There was a problem syncing to the server
                    logger.Error($"Device toggled but not in server answer! - {devListFormEntry.WmiDeviceId} localStatusInt: {Repo.GetPrinter(resp.id).Status} server result: {triggerResult.result} error: {triggerResult.error} badresult: {triggerResult.badresult}");

                    //Revert KeepPrintedDoc
                    logger.Info("Reverting toggle - also keep printed documents!");

                    // The revert's own success is not checked.
                    ToogleKeepPrintedDocuments(devListFormEntry.devName, !monitored);

                    //Revert DB
                    Printer printerInDb2 = Repo.GetPrinter(resp.id);
                    // Flips the stored status: e.g. a 1 written above becomes 0, and any value
                    // other than 1 becomes 1.
                    printerInDb2.Status = printerInDb2.Status == 1 ? 0 : 1;
                    Repo.UpdatePrinter(printerInDb2);

                    //Turn off static lock to allow syncFromServer and toggleSpoolsAsync function to run
                    Program.ToogleLock = false;

                    resp.result = "NOT OK";
                    resp.badresult = "LOCALONLY";
                }


            }
            catch (Exception e)
            {
                Program.ToogleLock = false;

                logger.Warn(e.Message);
                resp.result = "NOT OK";
                resp.badresult = e.Message;
            }
            Program.ToogleLock = false;
            return resp;
        }

        /// <summary>
        /// Lets the AccessViolationException handler below receive corrupted-state exceptions
        /// raised during the printer calls.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public static bool ToogleKeepPrintedDocuments(string printer, bool keep)
        {

            PrinterInformation p = null;
            try
            {
                p = new PrinterQueueWatch.PrinterInformation(printer, SpoolerApiConstantEnumerations.PrinterAccessRights.PRINTER_ALL_ACCESS, false);
                p.KeepPrintedDocuments = keep;

                // The setting is read back after writing. A value that didn't stick throws and
                // returns false like any other error.
                if (p.KeepPrintedDocuments != keep)
                {
                    throw new Exception("Could not change KeepPrinted");
                }
            }
            catch (AccessViolationException ave)
            {
                logger.Warn($"{ave.Message}");
                p?.Dispose();
                return false;
            }
            catch (Exception e)
            {
                logger.Warn($"{e.Message}");
                p?.Dispose();
                return false;
            }

            // The printer handle is disposed on every path, including both catch blocks.
            p.Dispose();
            return true;
        }

        /// <summary>
        /// Builds the form's rows. Stored printers come first, with devId, status and service id.
        /// Installed printers whose name matches no row follow, with their WMI device ID looked up
        /// by name. A failed WMI query leaves those IDs null and skips the renaming below.
        /// </summary>
        public static List<devListFormEntry> GetDevListFormEntries(bool withWinStatus = false)
        {
            List<devListFormEntry> devListFormEntries = new List<devListFormEntry>();

            //Get InstalledPrinters on Secondary Side - will give names
            PrintServer server = new PrintServer();
            PrinterInformationCollection installedPrinters = server.Printers;

            List<DeviceInfo> wmiPrinters = GetPrintersFromWmi();

            //Get Database Printers
            var dbPrinters = Repo.GetPrinters();



            //add items from database printers first
            devListFormEntries = dbPrinters
                .Select(s => new devListFormEntry()
                {
                    devId = s.Id,
                    devName = s.CurrentName,
                    status = s.Status == 1,
                    statusInt = s.Status,
                    serviceId = s.ServiceId,
                    WmiDeviceId = s.WindowsDeviceId
                }).ToList();


            //Add not existing from PrinterInformationCollection
            foreach (var item in installedPrinters)
            {
                // Names are compared exactly and case-sensitively.
                if (!devListFormEntries.Where(w => w.devName.Equals(item.PrinterName)).Any())
                {
                    var printerWmiInfo = wmiPrinters is null ? null : wmiPrinters.Where(w => w.Name.Equals(item.PrinterName)).FirstOrDefault();
                    devListFormEntries.Add(new devListFormEntry { devName = item.PrinterName, status = false, statusInt = 0, WmiDeviceId = printerWmiInfo?.DeviceID });
                }
            }

            //Update the stored printer names from WMI
            foreach (var printerInDb in dbPrinters)
            {
                // The entries above were built before this rename, so a renamed printer's entry
                // takes its new name here and the entry added for that installed name is dropped.
                var printerWmiInfo = wmiPrinters is null ? null : wmiPrinters.Where(w => w.DeviceID.Equals(printerInDb.WindowsDeviceId)).FirstOrDefault();
                // Rows are linked to Windows by device ID, e.g. a row "Office" now reported as
                // "Office 2" is renamed, and the separate unregistered "Office 2" entry is
                // dropped.
                if (printerWmiInfo != null && printerWmiInfo.Name != printerInDb.CurrentName)
                {
                    printerInDb.CurrentName = printerWmiInfo.Name;
                    Repo.UpdatePrinter(printerInDb);
                    devListFormEntries.RemoveAll(e => e.devId == null && e.devName == printerWmiInfo.Name);
                    devListFormEntries.First(e => e.devId == printerInDb.Id).devName = printerWmiInfo.Name;
                }
            }

            //updateWinStatus for DevListFormEntries
            if (withWinStatus)
            {
                
                // Only offline printers are fetched; other entries keep their connection status
                // unchanged.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Name From Win32_Printer WHERE WorkOffline = true"))
                {
                    ManagementObjectCollection coll = searcher.Get();
                    foreach (ManagementObject queryObj in coll)
                    {
                        // First throws if an offline printer has no entry with exactly that name,
                        // and the exception leaves this method uncaught.
                        string name = (string)queryObj.GetPropertyValue("Name");
                        (from p in devListFormEntries where p.devName.Equals(name) select p).First().winConnectionStatus = "Offline";
                    }
                    coll.Dispose();
                }
            }

            return devListFormEntries;
        }

    }
}
