/*
 * Watches one Windows printer queue and turns each job that reaches the "Printed" status into a
 * stored print record, deletes it from the queue and reports it to a server. The constructor makes
 * the printer keep printed documents and writes a changed driver name to the db. It then starts a
 * PrinterMonitorComponent and queues printed jobs already waiting in the queue, and only after
 * that subscribes to job and printer events. JobsAlreadyInProcessor is shared, under a lock,
 * between the JobSet handler and the queued ProcessJobToDb work, so each job is queued at most
 * once. The two stop methods tear the component down, and only StopMonitoring switches keeping
 * printed documents back off.
 */
using Easy.Logger;
using Easy.Logger.Interfaces;
using PrinterQueueWatch;
using System;
using static PrinterQueueWatch.SpoolerApiConstantEnumerations;
using System.Collections.Generic;

namespace PageControlSpoolMonitor
{
    class SpoolMonitor
    {
        IEasyLogger logger = Log4NetService.Instance.GetLogger<SpoolMonitor>();

        /// <summary>
        /// Db row for this printer; its CurrentName and DriverName are changed in place and saved
        /// with Repo.UpdatePrinter whenever the live queue reports different values.
        /// </summary>
        private Printer PrinterFromLocalDb;
        private PrinterMonitorComponent Pmc;
        
        /// <summary>
        /// Used only to reach wa when a stored print is reported to the server.
        /// </summary>
        Program ProgramInstance;

        /// <summary>
        /// Jobs queued for processing, plus printed jobs found at startup that were already in the
        /// db; those startup entries are never removed, so later events for them are ignored.
        /// Entries added by ProcessJobToDb work are removed about ten seconds after the job is
        /// deleted.
        /// </summary>
        List<PrintJob> JobsAlreadyInProcessor = new List<PrintJob>();
        public PrinterInformation PrinterInfo
        {
            get;
            private set;
        }


        public SpoolMonitor(PrinterInformation printer, Printer printerFromDb, Program program)
        {
            PrinterInfo = printer;
            PrinterFromLocalDb = printerFromDb;
            ProgramInstance = program;
            Pmc = new PrinterMonitorComponent();
            // Monitoring waits for jobs to show the "Printed" status, which needs the queue to
            // keep printed jobs, so the setting is switched on here; if that fails it is logged
            // and notified, but the constructor still goes on to monitor.
            if (!printer.KeepPrintedDocuments)
            {
                try
                {
                    if (!PrinterInfo.KeepPrintedDocuments)
                    {
                        logger.Warn(printerFromDb.WindowsDeviceId + " - " + printerFromDb.CurrentName + " Keep printed was turned off!");
                        EprcAPI.notificationFromControllerAsync(printerFromDb.WindowsDeviceId + " - " + printerFromDb.CurrentName + "  a KeepPrintedDocument ki volt kapcsolva!");

                        // A false result is turned into an exception so the catch below logs and
                        // notifies both kinds of failure the same way.
                        if (!DeviceMgmt.ToogleKeepPrintedDocuments(printer.PrinterName, true))
                        {
                            throw new Exception("Was not able to enable KeepPrintedDocuments");
                        }
                    }
                }
                catch(Exception ex)
                {
                    logger.Error("Cannot monitor printer: KeepPrintedDocuments setting cannot be enabled");
                    logger.Error(ex);
                    EprcAPI.notificationFromControllerAsync(printerFromDb.WindowsDeviceId + " - " + printerFromDb.CurrentName + "  a KeepPrintedDocument-et nem lehetett bekapcsolni!");
                }

            }


            // Driver changes made while nothing was running are caught here by comparing with the
            // db row, which is then saved before monitoring starts.
            if (printer.DriverName != printerFromDb.DriverName)
            {
                logger.Warn("Printer was already in db, and driver was changed while the Monitor was not running! " + printer.PrinterName + " " + printerFromDb.DriverName + " -> " + printer.DriverName + " - Updating in db.");
                EprcAPI.notificationFromControllerAsync(printerFromDb.WindowsDeviceId + " - " + printerFromDb.CurrentName + " " + printerFromDb.DriverName + " -> " + printer.DriverName + " driver váltás történt!");
                printerFromDb.DriverName = printer.DriverName;
                Repo.UpdatePrinter(printerFromDb);
            }
           

            

            Pmc.AddPrinter(printer.PrinterName);

            logger.Info("Started monitoring printer queue for: " + printer.PrinterName);

            // Startup pass over jobs already in the queue. A printed job counts as stored when
            // Repo.GetPrints finds a record with the same submitted time, machine and user. Either
            // way it goes into the list, so a later JobSet event skips it, but only unstored jobs
            // are queued.
            foreach (var item in Pmc.PrintJobs)
            {
                if(item.Value.StatusDescription == "Printed")
                {
                    if(Repo.GetPrints(item.Value.Submitted, item.Value.MachineName, item.Value.UserName).Count > 0)
                    {
                        // In db already, skip
                        JobsAlreadyInProcessor.Add(item.Value);
                    }
                    else
                    {
                        JobsAlreadyInProcessor.Add(item.Value);

                        // The job is added to the list before this work is queued, so an event for
                        // it arriving before the work runs does not queue it again.
                        async void action()
                        {
                            await ProcessJobToDb(item.Value, Pmc);
                        }

                        TaskQueue.Queue(action);
                    }
                }
            }

            // Attached after the startup pass, so startup jobs are already in the list when the
            // first events arrive.
            Pmc.JobSet += Pmc_JobWritten;
            Pmc.PrinterInformationChanged += Pmc_PrinterInformationChanged;
        }

        /// <summary>
        /// Returns true only when removal, dispose and switching keep printed documents off all
        /// succeed; any exception is logged and gives false.
        /// </summary>
        public bool StopMonitoring()
        {
            try
            {
                Pmc.RemovePrinter(PrinterInfo.PrinterName);
                Pmc.Dispose();
                logger.Info("Stopped monitoring printer queue for: " + PrinterInfo.PrinterName);

                if (DeviceMgmt.ToogleKeepPrintedDocuments(PrinterInfo.PrinterName, false))
                {
                    return true;
                }
                else
                {
                    logger.Error("Could not turn off KeepPrintedDocuments for printer: " + PrinterInfo.PrinterName);
                    return false;
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Same teardown as StopMonitoring but leaves the keep printed documents setting on;
        /// returns false only if teardown throws.
        /// </summary>
        public bool StopMonitoringButKeepPrinted()
        {
            try
            {
                Pmc.RemovePrinter(PrinterInfo.PrinterName);
                Pmc.Dispose();
                logger.Info("Stopped monitoring printer queue (but keptKeepPrinted) for: " + PrinterInfo.PrinterName);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Compares each reported change with the db row; a name change and a driver change are
        /// each saved with their own UpdatePrinter call.
        /// </summary>
        private void Pmc_PrinterInformationChanged(object sender, PrinterEventArgs e)
        {

            // If printer Name changed
            if (e.PrinterInformation.PrinterName != PrinterFromLocalDb.CurrentName)
            {
                logger.Info("Printer name changed: " + PrinterFromLocalDb.CurrentName + "->" + e.PrinterInformation.PrinterName);
                PrinterFromLocalDb.CurrentName = e.PrinterInformation.PrinterName;
                Repo.UpdatePrinter(PrinterFromLocalDb);
            }

            // If driver changed
            if (e.PrinterInformation.DriverName != PrinterFromLocalDb.DriverName)
            {
                logger.Info("Printer driver changed for printer: " + PrinterFromLocalDb.CurrentName + " " + PrinterFromLocalDb.DriverName + "->" + e.PrinterInformation.DriverName);
                PrinterFromLocalDb.DriverName = e.PrinterInformation.DriverName;
                Repo.UpdatePrinter(PrinterFromLocalDb);
            }

            // If keep printed documents was turned off (by user)
            if (!e.PrinterInformation.KeepPrintedDocuments)
            {
                // Blocks the event thread in 5 second steps for as long as Program.ToogleLock is
                // set, before the printer's db status is read.
                while (Program.ToogleLock)
                    System.Threading.Thread.Sleep(5000);

                if(Repo.GetPrinter(PrinterFromLocalDb.Id).Status == 0) // we are in testing mode:
                {
                    return;
                }

                // Check current name
                PrinterInformation info = new PrinterInformation(PrinterInfo.PrinterName, PrinterAccessRights.PrinterAllAccess, true);

                // On exit program the printer's keep printed documents deleted, so prevent false positive
                if (DeviceMgmt.ToogleKeepPrintedDocuments(PrinterInfo.PrinterName, true))
                {
                    logger.Warn("Keep printed setting become turned off for printer - " + e.PrinterInformation.PrinterName + " Force turned it on again!");
                }
                else
                {
                    // Unlike a successful re-enable, which is only logged, a failure is also sent
                    // as a notification.
                    logger.Warn("Keep printed setting become turned off for printer - " + e.PrinterInformation.PrinterName + " FAILED to turn it on again!");
                    EprcAPI.notificationFromControllerAsync("Keep printed setting become turned off for printer - " + e.PrinterInformation.PrinterName + " FAILED to turn it on again!");
                }
            }

        }

        /// <summary>
        /// Logs every job event at trace level, but queues only jobs whose status is "Printed" and
        /// that are not yet in the list.
        /// </summary>
        private async void Pmc_JobWritten(object sender, PrintJobEventArgs e)
        {
            logger.Trace(e.EventType.ToString()
                    + "   JobID: " + e.PrintJob.JobId
                    + " msg: " + e.EventType
                    + " Printed? " + e.PrintJob.Printed
                    + " TotalPages: " + e.PrintJob.TotalPages
                    + " PagesPrinted: " + e.PrintJob.PagesPrinted
                    + " Copies: " + e.PrintJob.Copies
                    + " Spooling: " + e.PrintJob.Spooling
                    + " StatusDesc: " + e.PrintJob.StatusDescription
                    );
            
            // The check and the Add run under one lock, so two events for the same job cannot both
            // queue it.
            lock (JobsAlreadyInProcessor)
            {
                if (e.PrintJob.StatusDescription == "Printed" && !JobsAlreadyInProcessor.Contains(e.PrintJob))
                {
                    JobsAlreadyInProcessor.Add(e.PrintJob);
                    async void action()
                    {
                        await ProcessJobToDb(e.PrintJob, Pmc);
                    }
                    TaskQueue.Queue(action);
                }
            }
        }

        /// <summary>
        /// Order is: store in db, delete from the queue, then report to the server. If job info is
        /// null or the insert throws, nothing is stored and the job stays in the queue. If the
        /// insert returns no id, the job is still deleted but not reported.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessJobToDb(PrintJob printJob, PrinterMonitorComponent pmc)
        {
            // If GetJobInfo throws, p stays null and the method returns below without storing or
            // deleting anything.
            JobProcessor jp = new JobProcessor(printJob, pmc);
            Print p = null;

            string log = "JobId: {0} Pages: {1} Copies: {2}";
            try
            {
                p = jp.GetJobInfo();
                logger.TraceFormat(log, printJob.JobId, p.Pages, p.Copies);
            }
            catch (Exception ex)
            {
                logger.Warn("Exception while Job processing: " + ex.Message);
            }

            // Stays 0 unless the insert returns an id; any value below 1 later skips the server
            // report.
            long DbRes = 0;
            if (p != null)
            {
                try
                {
                    DbRes = Repo.InsertPrint(p);
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception while inserting print record. JobID: " + printJob.JobId + " exception: " + ex);
                    return;
                }
                // A zero or negative id is only logged; the job is still deleted below.
                if (DbRes < 1)
                {
                    logger.Warn("Error inserting print record.");
                }
            }
            else
            {
                logger.Warn("JobProcessor resulted in null! JobID: " + printJob.JobId);
                return;
            }
            

            logger.TraceFormat(log, printJob.JobId, p.Pages, p.Copies);
            try
            {
                // After Delete the job stays in the list for 10 seconds, so events still arriving
                // for it are ignored. If Delete throws, the removal is skipped and the job stays
                // in the list, so it is not queued again.
                printJob.Delete();
                logger.Trace("PrintJob: " + printJob.JobId + " deleted");
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(10));
                lock (JobsAlreadyInProcessor) JobsAlreadyInProcessor.Remove(printJob);
            }
            catch (Exception ex)
            {
                logger.Warn("Exception while deleting printjob: " + printJob.JobId + " exception: " + ex);
            }
            
            if(DbRes > 0)
            {
                // The id of the inserted record is passed to ClientInducedReportAsync, and the
                // result is written to the log.
                logger.Info("Sending print to server. Result: " + await ProgramInstance.wa.ClientInducedReportAsync(DbRes));

            }
            

            
        }

    }
}
