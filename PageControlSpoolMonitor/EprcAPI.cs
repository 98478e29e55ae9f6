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
        private static readonly PageControlSpoolMonitor.Properties.Settings Settings
            = PageControlSpoolMonitor.Properties.Settings.Default;

        public class WhatsUpResponse : EprcAPIShared.IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }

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

            public List<int> syncedIds { get; set; }
        }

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
            dynamic _dynamic = new ExpandoObject();
            _dynamic.password = EprcAPIShared.AuthObj;
            return await EprcAPIShared.PostEPRCGetJson<WhatsUpResponse>("whatsUp", _dynamic).ConfigureAwait(false);
        }

        public static async Task<ToogleSpoolsResponse> toggleSpoolsAsync()
        {
            dynamic _dynamic = new ExpandoObject();
            _dynamic.password = EprcAPIShared.AuthObj;
            _dynamic.spools = Repo.GetPrinters();
            return await EprcAPIShared.PostEPRCGetJson<ToogleSpoolsResponse>("toggleSpools", _dynamic).ConfigureAwait(false);
        }

        public static async Task<ReportResponse> spoolerReportAsync(List<Print> prints)
        {
            dynamic _dynamic = new ExpandoObject();
            _dynamic.password = EprcAPIShared.AuthObj;
            _dynamic.prints = prints;
            return await EprcAPIShared.PostEPRCGetJson<ReportResponse>("spoolerReport", _dynamic).ConfigureAwait(false);
        }

        public static async Task<EprcAPIShared.GeneralResponse> notificationFromControllerAsync(string message)
        {
            dynamic _dynamic = new ExpandoObject();
            _dynamic.password = EprcAPIShared.AuthObj;
            _dynamic.message = message;
            return await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("notificationFromController", _dynamic).ConfigureAwait(false);
        }

        public static async Task<EprcAPIShared.GeneralResponse> controllerDataAsync()
        {
            dynamic _dynamic = new ExpandoObject();
            _dynamic.password = EprcAPIShared.AuthObj;
            _dynamic.place = Settings.place;
            _dynamic.controllerIp = Settings.controllerIp;
            _dynamic.controllerMac = Settings.controllerMac;
            return await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("controllerData", _dynamic).ConfigureAwait(false);
        }
    }
}
