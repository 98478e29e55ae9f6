/*
 * Each call builds its request body as an ExpandoObject holding the fields of that request,
 * starting with EprcAPIShared.AuthObj under password. It posts the body to the named function
 * through EprcAPIShared.PostEPRCGetJson and returns the reply typed as the matching response
 * class. Besides result and badresult, most replies carry a list of ids the server accepted or a
 * task to run. ConfigureAwait(false) only keeps the continuation inside these methods off the UI
 * thread; a caller's own await still resumes in the caller's context.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

namespace PageControlSpoolMonitor
{
    /// <summary>
    /// The spool monitor's own calls to the EPRC JSON service. Each posts the shared AuthObj as
    /// password, as EprcAPIShared does, and reports failures through result and badresult.
    /// </summary>
    public static class EprcAPI
    {
        /// <summary>
        /// The generated settings singleton. controllerDataAsync reads its values at the moment of
        /// each call, so a changed setting is sent the next time.
        /// </summary>
        private static readonly PageControlSpoolMonitor.Properties.Settings Settings
            = PageControlSpoolMonitor.Properties.Settings.Default;

        public class WhatsUpResponse : EprcAPIShared.IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }

            /// <summary>
            /// The task the server asks for, with taskId to identify it. soapResponseSet carries
            /// the timeshift and frequency numbers sent with it.
            /// </summary>
            public string soapRequest { get; set; }
            public string taskId { get; set; }
            public SoapResponseSet soapResponseSet { get; set; }
        }

        public class SoapResponseSet
        {
            public int timeshift { get; set; }
            public int frequency { get; set; }
        }

        public class ToogleSpoolsResponse : EprcAPIShared.IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }

            /// <summary>
            /// Ids returned by the server for the toggleSpools post, which sends the printer rows.
            /// </summary>
            public List<int> syncedIds { get; set; }
        }

        /// <summary>
        /// Used for the DeviceMgmt replies that DevListForm checks. It has no error field, so a
        /// failure shows only in result and badresult.
        /// </summary>
        public class ToogleSpoolsDeviceMgmtResponse : EprcAPIShared.IEPRCJsonAPIResponse
        {
            public int id { get; set; }
            public string result { get; set; }
            public string badresult { get; set; }
        }

        public class ReportResponse : EprcAPIShared.IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }

            /// <summary>
            /// Long here but int in LogResponse, so the two reply lists are not interchangeable.
            /// </summary>
            public List<long> savedIds { get; set; }
        }

        public class LogResponse : EprcAPIShared.IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }

            public List<int> savedIds { get; set; }
        }

        public class Log
        {
            public int id { get; set; }
            public string logDate { get; set; }
            public int logType { get; set; }
            public string macAddress { get; set; }
            public int priority { get; set; }
            public string message { get; set; }
        }

        public static async Task<WhatsUpResponse> whatsUpAsync()
        {
            dynamic body = new ExpandoObject();
            body.password = EprcAPIShared.AuthObj;
            return await EprcAPIShared.PostEPRCGetJson<WhatsUpResponse>("whatsUp", body).ConfigureAwait(false);
        }

        public static async Task<ToogleSpoolsResponse> toggleSpoolsAsync()
        {
            dynamic body = new ExpandoObject();
            body.password = EprcAPIShared.AuthObj;
            // The whole printer table from the local database is sent, not only changed rows.
            // Program.SyncMonitors and JobProcessor both allow GetPrinters to give null; in that
            // case spools is posted as null.
            body.spools = Repo.GetPrinters();
            return await EprcAPIShared.PostEPRCGetJson<ToogleSpoolsResponse>("toggleSpools", body).ConfigureAwait(false);
        }

        public static async Task<ReportResponse> spoolerReportAsync(List<Print> prints)
        {
            dynamic body = new ExpandoObject();
            body.password = EprcAPIShared.AuthObj;
            // The caller's list is posted as it is, one entry per Print row.
            body.prints = prints;
            return await EprcAPIShared.PostEPRCGetJson<ReportResponse>("spoolerReport", body).ConfigureAwait(false);
        }

        public static async Task<EprcAPIShared.GeneralResponse> notificationFromControllerAsync(string message)
        {
            dynamic body = new ExpandoObject();
            body.password = EprcAPIShared.AuthObj;
            // The message text is passed through unchanged, with nothing else but the credentials.
            body.message = message;
            return await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("notificationFromController", body).ConfigureAwait(false);
        }

        public static async Task<EprcAPIShared.GeneralResponse> controllerDataAsync()
        {
            dynamic body = new ExpandoObject();
            body.password = EprcAPIShared.AuthObj;
            // Place and controller address come from the application settings as they stand when
            // the call is made.
            body.place = Settings.place;
            body.controllerIp = Settings.controllerIp;
            body.controllerMac = Settings.controllerMac;
            return await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("controllerData", body).ConfigureAwait(false);
        }
    }
}
