/*
 * Polls a remote server for one pending task at a time and carries it out against the local store,
 * the saved settings or the log folders, then answers the server with a roger or a negative
 * acknowledgement for that task id. WhatsUpAskAsync and ClientInducedReportAsync share the
 * RunningLock flag, so a polled task and a client-triggered report never run at the same time;
 * each caller waits in five-second steps until the flag is free. For the log task, the logs are
 * rolled first. ProcessLogDirectory then gathers batches of rolled files under a byte budget, a
 * dataflow block posts each batch, and a response handler deletes every file whose id the server
 * reports as saved. The outcome of each poll is recorded in the AuthOk and ServerOk flags of
 * Program.serviceStatus.
 */
using Easy.Logger.Interfaces;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using static PageControlSpoolMonitor.EprcAPI;
using static PageControlSpoolMonitor.EprcAPIShared;
using Settings = PageControlSpoolMonitor.Properties.Settings;

namespace PageControlSpoolMonitor
{
    public class WhatsUpper
    {
        IEasyLogger logger;
        /// <summary>
        /// Credentials object read once from EprcAPIShared at construction; it is sent as the
        /// password field of the log, error-log and fullDump bodies.
        /// </summary>
        AuthObj authO;
        PipeClient pc;
        /// <summary>
        /// True while one of the two public methods is working. It is only set inside
        /// runningLockGate, and each return path clears it again.
        /// </summary>
        bool RunningLock = false;
        readonly object runningLockGate = new object();
        /// <summary>
        /// While badDb is set, calls return BADDB without polling. Once badDbCounter exceeds 10,
        /// the next call cancels the token source it was given and returns CANCELED.
        /// </summary>
        bool badDb = false;
        int badDbCounter = 0;
        /// <summary>
        /// Remaining byte budget for the current log batch. It is reloaded from settings before
        /// each batch, and ProcessLogDirectory lowers it as files are added, so all three folders
        /// draw on one shared budget.
        /// </summary>
        long postBodySizeLimit = Settings.Default.postBodySizeLimit;
        Easy.Logger.Interfaces.ILogService logService = Easy.Logger.Log4NetService.Instance;


        /// <summary>
        /// The logger is named after the runtime type. The pipe client is kept so the log task can
        /// ask the updater service to roll its log.
        /// </summary>
        public WhatsUpper(PipeClient pipeClient)
        {
            logger = logService.GetLogger(this.GetType().Name);
            logger.Debug("I am in WhatsUpper!");
            pc = pipeClient;
            authO = EprcAPIShared.AuthObj;
        }

        /// <summary>
        /// Polls one pending task from the server and carries it out. RunningLock is checked and
        /// set under runningLockGate, so one call runs at a time. Every return path must clear it,
        /// or later callers wait forever.
        /// </summary>
        public async Task<string> WhatsUpAskAsync(Program program, CancellationTokenSource cts)
        {
            //waiting to avoid deadlock
            while (true)
            {
                // The check and the set happen under one lock, so two callers cannot both see the
                // flag clear and both enter.
                lock (runningLockGate) { if (!RunningLock) { RunningLock = true; break; } }
                await Task.Delay(5000);
            }
            // Cancelling here also affects the caller's other users of the same token source,
            // including the log dataflow block of any later call.
            if (badDbCounter > 10)
            {
                cts.Cancel();
            }
            if (cts.IsCancellationRequested)
            {
                logger.Error($"Whatsupper cancelled. {(badDb ? "Because of high badDb count" : "")}");
                RunningLock = false;
                return "CANCELED";
            }
            if (badDb)
            {
                logger.Warn($"Whatsupper returned BADDB. Retry count: {badDbCounter} Will retry.");
                RunningLock = false;
                return "BADDB";
            }
            // The server's answer names the task in soapRequest. A null answer, or a result other
            // than OK, ends the call and returns that result, which is null when the answer itself
            // is null.
            WhatsUpResponse resp = await whatsUpAsync().ConfigureAwait(false);
            if (resp == null || resp.result != "OK")
            {
                logger.Warn($"WhatsUpAskAsync response: {resp?.result}");
                // An authentication error still proves the server answered, so ServerOk stays true
                // and only AuthOk drops. Any other failure marks the server as not OK.
                if (resp?.result == "Authentication Error!")
                {
                    Program.serviceStatus.AuthOk = false;
                    Program.serviceStatus.ServerOk = true;
                }
                else
                {
                    Program.serviceStatus.ServerOk = false;
                }
                RunningLock = false;
                return resp?.result;
            }
            else
            {
                Program.serviceStatus.LastWhatsupTask = resp.soapRequest;
                Program.serviceStatus.AuthOk = true;
                Program.serviceStatus.ServerOk = true;

                // "none" means there is no task, so the call returns OK early without
                // acknowledging anything.
                if (resp.soapRequest == "none")
                {
                    logger.Trace("WhatsUpper: whatsUp response: none. There was nothing to do!");
                    RunningLock = false;
                    return resp.result;
                }
                //Process my orders
                else if (resp.soapRequest == "syncSettings")
                {
                    // The timeshift field is used as the log level key: it is looked up in
                    // loglevelDictionary, applied to the log4net root, and
                    // RaiseConfigurationChanged tells listeners. Any failure, including a key
                    // missing from the dictionary, lands in the catch, which sends a negative
                    // acknowledgement.
                    try
                    {
                        //huge settings change!
                        Settings.Default.loglevel = resp.soapResponseSet.timeshift;
                        ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Level = loglevelDictionary[Settings.Default.loglevel];
                        ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
                        Settings.Default.whatsUpFrequency = resp.soapResponseSet.frequency;
                        Settings.Default.Save();
                        SayRogerResponse res = await sayRogerAsync(resp.taskId);
                        logger.Debug($"syncSettings ok. sayRoger result: {res.result.ToString()}");
                        logger.Info("WhatsUp asked for syncSettings. SUCCESS");
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Exception in WhatsUpper ResponseSettings:" + ex.Message + "sayNegative resp: " + (await sayNegativeAsync(resp.taskId)).result);
                    }
                }
                else if (resp.soapRequest == "syncDevices")
                {
                    try
                    {
                        // Success needs both an OK result and a synced-id count equal to the local
                        // printer count. For example, 5 local printers with 4 synced ids gives a
                        // negative acknowledgement.
                        ToogleSpoolsResponse SpoolResp = await EprcAPI.toggleSpoolsAsync().ConfigureAwait(false);
                        int localDbCount = Repo.GetPrinters().Count;
                        if (SpoolResp.result == "OK" && SpoolResp.syncedIds.Count == localDbCount)
                        {
                            SayRogerResponse res = await sayRogerAsync(resp.taskId);
                            logger.Debug($"syncDevices ok. sayRoger result: {res.result.ToString()}");
                            logger.Info($"WhatsUp asked for syncDevices. SUCCESS");
                        }
                        else
                        {
                            logger.Warn($"syncDevices FAIL. LocalDb Spool cnt: {localDbCount} syncedIds: {SpoolResp.syncedIds.Count} sayRoger result: {((await sayNegativeAsync(resp.taskId)).result.ToString())}");
                            logger.Warn("WhatsUp asked for syncDevices. FAILURE - number of syncedIds in answer does not match.");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Exception in WhatsUpper syncDevices:" + ex.Message + "sayNegative resp: " + (await sayNegativeAsync(resp.taskId)).result);
                    }
                }
                else if (resp.soapRequest == "report")
                {
                    try
                    {
                        // The prints are read once to count them and again to send them.
                        if (Repo.GetPrints().Count() >= 1)
                        {
                            ReportResponse repResp = await spoolerReportAsync(Repo.GetPrints());
                            if (repResp.result == "OK")
                            {
                                // Only the ids the server saved are deleted. If the server saves
                                // ids 3, 4 and 5 but only 2 rows are removed, cnt is 2 against 3,
                                // so a notification is sent and the task is acknowledged
                                // negatively.
                                int cnt = Repo.DeletePrints(repResp.savedIds);
                                logger.Debug($"{cnt} records deleted from reports");
                                if (cnt == repResp.savedIds.Count)
                                {
                                    var sayRogerResponse = await sayRogerAsync(resp.taskId);
                                    logger.Info($"WhatsUp asked for report. sent: {cnt} SayRoger: " + sayRogerResponse.result.ToString());
                                }
                                else
                                {
                                    await notificationFromControllerAsync("Problem in Whatsupper spoolsReport: Deleted prints does not match saved Prints!");
                                    SayNegativeResponse negativeResponse = await sayNegativeAsync(resp.taskId);
                                    logger.Warn($"Deleted prints does not match saved Prints! Problem in WhatsUpper report: sayNegative resp: {negativeResponse.result.ToString()}");
                                }
                            }
                            else
                            {
                                SayNegativeResponse negativeResponse = await sayNegativeAsync(resp.taskId);
                                logger.Warn($"WhatsUp asked for report. Server replied with error: {repResp.result} sayNegative resp: {negativeResponse.result}");
                            }
                        }
                        else
                        {
                            // An empty store counts as a successful report and returns early with
                            // the roger result.
                            var sayRogerResponse = await sayRogerAsync(resp.taskId);
                            logger.Info($"WhatsUp asked for report. There were no new reports. SayRoger: {sayRogerResponse.result.ToString()}");
                            RunningLock = false;
                            return sayRogerResponse.result;
                        }

                    }
                    catch (Exception ex)
                    {
                        SayNegativeResponse negativeResponse = await sayNegativeAsync(resp.taskId);
                        logger.Warn($"Exception in WhatsUpper report: {ex}sayNegative resp: {negativeResponse.result}");
                    }
                }
                else if (resp.soapRequest == "log")
                {
                    // The folder ends with a backslash, so the subfolder names below are appended
                    // directly.
                    string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Rendes\SpoolMonitor\";

                    //rolling log
                    logger.Info("Log will be rolled!");

                    try
                    {
                        // The roll runs in this order: the local roll event, a pipe message to the
                        // updater service, then one to the main service. Each message has its own
                        // try, so a failed message does not stop the upload. The two-second pause
                        // comes before any folder is scanned.
                        Program.CallRollEvent(null, EventArgs.Empty);

                        try { pc.SendMessage("SpoolMonitorLogRoll"); } catch (Exception ex) { logger.Warn($"Exception in Whatsupper log - sending SpoolMonitorLogRoll message to UpdaterService ex: " + ex.Message); }
                        // Wait blocks this thread until the send finishes. A send failure arrives
                        // wrapped in an AggregateException and is only logged.
                        try { Program.pipeServer.SendMessageAsync("LogRoll").Wait(); } catch (Exception ex) { logger.Warn($"Exception in Whatsupper log - sending LogRoll message to MainService ex: " + ex.Message); }
                        logger.Info("Log rolled!");
                        await Task.Delay(2000);

                        //temporary DTO object - file names with the ID as the key
                        Dictionary<int, string> integerKeyedPaths;

                        //bad apple flag
                        bool BadApple = false;

                        // The response handler clears goodToGo on a bad answer so the loop below
                        // stops producing batches. BadApple then decides between roger and
                        // negative at the end.
                        bool goodToGo = true;

                        //posting one batch of logs to the server
                        async Task<LogResponse> PostLogListAsync(List<Log> logList)
                        {
                            dynamic logBody = new ExpandoObject();
                            logBody.password = authO;
                            logBody.taskId = resp.taskId;
                            logBody.logs = logList;
                            return await EprcAPIShared.PostEPRCGetJson<LogResponse>("log", logBody).ConfigureAwait(false);
                        }

                        //TransformBlock for the WebRequesting
                        TransformBlock<List<Log>, LogResponse> WebrequestTaskBlock = new TransformBlock<List<Log>, LogResponse>(
                            PostLogListAsync, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = Settings.Default.MaximumNumberOfParallelWhatsupResponses, CancellationToken = cts.Token });

                        //Setting up the ResponseHandler async Action Task, which gets the linked blocks responses 
                        async Task ResponseHandler()
                        {
                            // OutputAvailableAsync returns false only after the block is completed
                            // and its output is drained, so the handler processes every response
                            // before it ends.
                            while (await WebrequestTaskBlock.OutputAvailableAsync())
                            {
                                LogResponse logResp = WebrequestTaskBlock.Receive();
                                logger.Debug($"LogResponse was: {logResp.result}{(logResp.savedIds != null ? " saved: " + logResp.savedIds.Count : "")}");
                                // The saved ids are the keys ProcessLogDirectory assigned. The
                                // dictionary is locked because the sending loop adds to it at the
                                // same time. A key stays in the dictionary after its file is
                                // deleted, so that file is never collected again.
                                if (logResp.savedIds != null && logResp.savedIds.Count > 0)
                                {
                                    foreach (int elem in logResp.savedIds)
                                    {
                                        lock (integerKeyedPaths)
                                        {
                                            if (integerKeyedPaths.ContainsKey(elem))
                                            {
                                                try { File.Delete(integerKeyedPaths[elem]); } catch (Exception ex) { logger.Warn("Cannot delete Log file. Exception: " + ex.Message); }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A null or empty savedIds list counts as a failure even when
                                    // the result is OK.
                                    logger.Warn($"Log: some problem with server answer. result: {logResp.result} error: {logResp.error} badresult: {logResp.badresult}");
                                    goodToGo = false; //stop posting and sending stuff to the next block(s)
                                    BadApple = true;
                                }
                            }
                        }

                        // The dictionary must exist before the handler starts, because the handler
                        // locks on it and locking on null would throw.
                        integerKeyedPaths = new Dictionary<int, string>();
                        Task responseTask = Task.Run(ResponseHandler); //starting the response handler

                        //send the rolled log files...
                        string targetDirectory = $"{logFolder}logs";
                        string UIDirectory = $"{logFolder}UIlogs";
                        string serviceDir = $"{logFolder}serviceLogs";
                        int id = 0; //id is indexing the logs - used as an Int key for the Dictionary<>
                        // Each pass builds one batch from the three folders. The loop ends when a
                        // pass finds nothing new that fits the budget, or when the handler has
                        // cleared goodToGo.
                        while (goodToGo)
                        {
                            postBodySizeLimit = Settings.Default.postBodySizeLimit;
                            // Configured limits under 700000 are raised to 800000. A setting of
                            // 500000 becomes 800000, while 750000 stays as it is.
                            if (postBodySizeLimit < 700000)
                            {
                                postBodySizeLimit = 800000;
                            }
                            List<Log> logLista = new List<Log>();
                            // The folders are scanned in the order logs, serviceLogs, UIlogs.
                            // Whatever budget the first folder uses up limits what the later
                            // folders can add to the same batch.
                            logLista.AddRange(ProcessLogDirectory(targetDirectory, ref id, ref integerKeyedPaths));
                            logLista.AddRange(ProcessLogDirectory(serviceDir, ref id, ref integerKeyedPaths));
                            logLista.AddRange(ProcessLogDirectory(UIDirectory, ref id, ref integerKeyedPaths));
                            //nothing left to send
                            if (logLista.Count < 1)
                            {
                                break;
                            }
                            // SendAsync queues the batch for the block; the response handler picks
                            // up its result.
                            await WebrequestTaskBlock.SendAsync(logLista);
                        }
                        // finishing the block
                        WebrequestTaskBlock.Complete();
                        try
                        {
                            await WebrequestTaskBlock.Completion;
                            await responseTask;
                        }
                        catch (Exception ex)
                        {
                            // An exception from either await, such as cancellation through cts,
                            // marks the upload as failed.
                            logger.Warn("WebRequestTaskBlock canceled by code");
                            BadApple = true;
                            logger.Warn($"WebrequestTaskBlock Completion await ex: " + ex);
                        }
                        if (!BadApple)
                        {
                            var sayRogerResponse = await sayRogerAsync(resp.taskId);
                            logger.Info($"WhatsUp asked for log. SUCCESS sayRoger: {sayRogerResponse.result}");
                        }
                        else
                        {
                            var negativeResponse = await sayNegativeAsync(resp.taskId);
                            logger.Warn($"Problem in one of WhatsUpper LOG HTTP response. sayNegative: {negativeResponse.result.ToString()}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // When any step of the log task throws, a single log entry with the
                        // exception text is posted to the log endpoint, and then the task is
                        // acknowledged negatively.
                        dynamic errorLogBody = new ExpandoObject();
                        errorLogBody.password = authO;
                        errorLogBody.taskId = resp.taskId;
                        Log[] errlog = new Log[] { new Log { id = 1, logDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), logType = 0, macAddress = "", priority = 1, message = ex.ToString() } };
                        errorLogBody.logs = errlog;
                        await EprcAPIShared.PostEPRCGetJson<LogResponse>("log", errorLogBody).ConfigureAwait(false);
                        SayNegativeResponse negativeResponse = await sayNegativeAsync(resp.taskId);
                        logger.Info($"Exception in WhatsUpper 'Log':{ex.Message}sayNegative resp: {negativeResponse.result}");
                    }
                }
                else if (resp.soapRequest == "update")
                {
                    try
                    {
                        // Printers whose CurrentName repeats an earlier one are removed, and the
                        // first one in store order is kept. With names A, B, A, only the third is
                        // removed.
                        List<Printer> printers = Repo.GetPrinters();
                        List<string> portNames = new List<string>();
                        foreach (Printer printer in printers)
                        {
                            if (portNames.Contains(printer.CurrentName))
                            {
                                logger.Warn($"Printer - {printer.CurrentName} deleted: {Repo.RemovePrinter(printer)}");
                            }
                            else
                            {
                                portNames.Add(printer.CurrentName);
                            }
                        }
                        // Listeners are told the local store changed even when nothing was
                        // removed.
                        Program.CallLocalDbChangedEvent(this, "Duplicates deleted");
                        await sayRogerAsync(resp.taskId);
                        logger.Info($"WhatsUp request 'update': done!");
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Ex while update task: {ex} sayNegative resp: {(await sayNegativeAsync(resp.taskId)).result}");
                    }

                }
                else if(resp.soapRequest == "fullDump")
                {
                    logger.Info("WhatsUp request 'fullDump'");
                    try
                    {
                        // The dump string is built by joining three separately serialized parts,
                        // the printers, the prints and the settings, into one JSON object placed
                        // in the dump field.
                        dynamic dump = new ExpandoObject();
                        dump.taskId = resp.taskId;
                        dump.password = authO;
                        dump.macAddress = "";
                        dump.dump = $"{{\"printers\": {JsonConvert.SerializeObject(Repo.GetPrinters())},\"prints\": {JsonConvert.SerializeObject(Repo.GetPrints())},\"settings\": {JsonConvert.SerializeObject(Properties.Settings.Default)}}}";
                        GeneralResponse dumpResponse = await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("fullDump", dump).ConfigureAwait(false);
                        // Both outcomes return early with the acknowledgement result. Only an
                        // exception falls through to the common end.
                        if (dumpResponse.result == "OK")
                        {
                            SayRogerResponse res = await sayRogerAsync(resp.taskId);
                            logger.Info($"WhatsUp asked for fullDump. SUCCESS");
                            RunningLock = false;
                            return res.result;
                        }
                        else
                        {
                            SayNegativeResponse negativeResponse = await sayNegativeAsync(resp.taskId);
                            logger.Info($"WhatsUp asked for Server replied with error: {dumpResponse.result}");
                            RunningLock = false;
                            return negativeResponse.result;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Exception in WhatsUpper 'fullDump':" + ex.Message + "sayNegative resp: " + (await sayNegativeAsync(resp.taskId)).result);
                    }
                }
                // requesting controller data 
                else if(resp.soapRequest == "controllerData")
                {
                    logger.Info("Controller Data will be sent to the server!");
                    try
                    {
                        // The outcome of the controller data upload decides between roger and
                        // negative.
                        GeneralResponse conRes = await controllerDataAsync();
                        logger.Debug($"ControllerDataResponse was: {conRes.result}");
                        if (conRes.result == "OK")
                        {
                            await sayRogerAsync(resp.taskId);
                            logger.Info($"WhatsUp asked for controllerData. SUCCESS");
                        }
                        else
                        {
                            await sayNegativeAsync(resp.taskId);
                            logger.Info($"WhatsUp asked for controllerData. Server replied with error: {conRes.result}");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Exception in WhatsUpper 'controllerData':" + ex.Message + "sayNegative resp: " + (await sayNegativeAsync(resp.taskId)).result);
                    }
                }
                else //what? better say nega
                {
                    // Any task name not matched above gets a negative acknowledgement.
                    SayNegativeResponse negativeResponse = await sayNegativeAsync(resp.taskId);
                    logger.Warn($"Unknown task:{resp.soapRequest} sayNegative resp: {negativeResponse.result}");
                }
            }
            // This is reached only by tasks that do not return early, such as syncSettings,
            // syncDevices, a report with prints, log, update, a failed fullDump, controllerData and
            // unknown tasks.
            if (resp.badresult != null)
            {
                // badresult is logged even after a task succeeded.
                logger.Warn($"Extra error message in WhatsupResponse: badresult:{resp.badresult}{(resp.result != null ? " result: " + resp.result : "")}");
            }
            RunningLock = false;
            // All branches that fall through return this fixed string, not the task outcome.
            return "WA last return";
        }

        /// <summary>
        /// Sends one stored print, chosen by id, to the report endpoint. It waits on the same flag
        /// as WhatsUpAskAsync, and the wait sits inside the try. It returns the server result, or
        /// fixed strings for a missing print, a delete mismatch or an exception.
        /// </summary>
        public async Task<string> ClientInducedReportAsync(long id)
        {
            try
            {
                //waiting to avoid deadlock
                while (true)
                {
                    lock (runningLockGate) { if (!RunningLock) { RunningLock = true; break; } }
                    await Task.Delay(5000);
                }
                Print spoolfileData = Repo.GetPrint(id);
                if (spoolfileData == null)
                {
                    // The flag is cleared before the notification is awaited, so another caller
                    // may start during that await.
                    logger.Info("ClientInducedReportAsync. Report missing. This is strange!");
                    RunningLock = false;
                    await notificationFromControllerAsync("ClientInducedReportAsync. Print missing. This is strange!");
                    return "Cannot get print from localDb";
                }
                else
                {
                    ReportResponse repResp = await spoolerReportAsync(new List<Print> { spoolfileData });
                    if (repResp.result == "OK")
                    {
                        int cnt = Repo.DeletePrints(repResp.savedIds);
                        logger.Debug($"{cnt} record deleted from reports");
                        if (cnt == repResp.savedIds.Count)
                        {
                            logger.Info($"ClientInducedReport. sent: {cnt}");
                        }
                        else
                        {
                            await notificationFromControllerAsync($"Problem in Whatsupper spoolsReport: Deleted prints does not match saved Prints!");
                            logger.Warn($"Deleted prints does not match saved Prints! Problem in ClientInducedReport");
                            RunningLock = false;
                            return "Mismatch between prints sent to server and saved ones. An email alert was sent.";
                        }
                    }
                    // For a non-OK result nothing is deleted, the print stays in the store, and
                    // the result is returned as it is.
                    RunningLock = false;
                    return repResp.result;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Exception in ClientInducedReport: " + ex);
                RunningLock = false;
                return "Exception";
            }

        }

        /// <summary>
        /// Collects one folder's share of a log batch. It drops the newest or active file, skips
        /// files already keyed, adds files in ascending name order while they fit the shared
        /// budget, and registers each added file under the next id.
        /// </summary>
        List<Log> ProcessLogDirectory(string targetDirectory, ref int id, ref Dictionary<int, string> integerKeyedPaths)
        {
            // Names are sorted in descending order and turned into full paths, so the first entry
            // has the greatest name.
            IEnumerable<string> filelist = from fl in Directory.GetFiles(targetDirectory) orderby fl descending select Path.GetFullPath(fl);
            List<string> logFileList = filelist.ToList();
            if (logFileList.Count == 0)
            {
                return new List<Log>(0);
            }

            string fnameRemove = null;
            // For the main logs folder, whose path contains neither "service" nor "UI", the active
            // file of the first CallableRollingFileAppender is removed. In the other folders, the
            // entry with the greatest name is dropped.
            if (!targetDirectory.Contains("service") && !targetDirectory.Contains("UI"))
            {
                fnameRemove = log4net.LogManager.GetRepository().GetAppenders().OfType<CallableRollingFileAppender>().FirstOrDefault().File;
            }

            if (fnameRemove != null)
            {
                logFileList.Remove(fnameRemove);
            }
            else
            {
                logFileList.RemoveAt(0);
            }
            List<Log> logLista = new List<Log>();

            //prepare filename and filesize list
            List<(string name, long size)> fileList = new List<(string, long)>();
            // Files already in integerKeyedPaths are skipped because an earlier batch has already
            // queued or sent them. Reverse then puts the list in ascending name order.
            foreach (string file in logFileList)
            {
                if (!integerKeyedPaths.ContainsValue(file))
                {
                    fileList.Add((file, new FileInfo(file).Length));
                }
            }
            fileList.Reverse();

            foreach ((string name, long size) elem in fileList)
            {
                // The scan stops rather than skipping ahead. With a budget of 800000 and files of
                // 300000, 600000 and 100000, the first is taken and leaves 500000; the second does
                // not fit, and the third is not looked at.
                if (elem.size > postBodySizeLimit) // one file is bigger than postBodySize
                {
                    break;
                }
                // The budget and the id are both used up before the file is read. A file that
                // fails to read still costs budget and an id, but it is not keyed, so a later pass
                // can try it again.
                postBodySizeLimit = postBodySizeLimit - elem.size;
                id++;
                Log log = new Log();
                log.id = id;
                log.logDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                log.logType = 0;
                // The file path travels in the macAddress field, while the id is what the server
                // echoes back in savedIds.
                log.macAddress = elem.name;
                try
                {
                    log.message = File.ReadAllText(elem.name);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Exception while serializing log file: " + elem.name + " Message: " + ex);
                    continue;
                }
                log.priority = 1;
                // The lock matches the response handler, which reads this dictionary from another
                // task.
                lock (integerKeyedPaths) integerKeyedPaths.Add(id, elem.name);
                logLista.Add(log);
            }
            // Reversing puts the batch back into descending name order before it is returned.
            logLista.Reverse();
            return logLista;
        }
    }
}
