/*
 * Wraps calls to a remote JSON web API and turns every outcome into a response object whose result
 * and badresult strings carry either the server's data or a failure code. The sayRoger,
 * sayNegative and clientUpdate helpers build an ExpandoObject body holding the shared AuthObj and
 * pass it to PostEPRCGetJson. PostEPRCGetJson checks the password, posts through
 * WebRequestFactory, trims any text before the first brace, and deserializes the rest into the
 * requested type. Failures are returned as values, not thrown. Settings and AuthObj are static
 * state shared by all callers.
 */
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PageControlSpoolMonitor
{
    using log4net.Core;
    using System.Collections.Generic;
    using System.Net.Http;

    public static class EprcAPIShared
    {
        /// <summary>
        /// Single shared credential holder; every request body below embeds this same instance, so
        /// changes to it affect all later calls.
        /// </summary>
        public static readonly AuthObj AuthObj = new AuthObj();

        private static readonly Easy.Logger.Interfaces.ILogService logService = Easy.Logger.Log4NetService.Instance;

        private static readonly Easy.Logger.Interfaces.IEasyLogger logger
            = logService.GetLogger("EprcAPIShared");
        
        private static readonly PageControlSpoolMonitor.Properties.Settings Settings 
            = PageControlSpoolMonitor.Properties.Settings.Default;

        /// <summary>
        /// Maps integer settings 0 to 6 onto log4net levels in order of rising verbosity, 0 being
        /// Off and 6 All.
        /// </summary>
        public static Dictionary<int, Level> loglevelDictionary = new Dictionary<int, Level>()
        {
            {0, Level.Off},
            {1, Level.Fatal },
            {2, Level.Error },
            {3, Level.Warn }, 
            {4, Level.Info},
            {5, Level.Debug},
            {6, Level.All}
       };

        /// <summary>
        /// Lets PostEPRCGetJson write its failure codes into result and badresult without knowing
        /// the concrete response type.
        /// </summary>
        public interface IEPRCJsonAPIResponse
        {
            string result { get; set; }
            string badresult { get; set; }
        }

        public class GeneralResponse : IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }
        }

        public class SayRogerResponse : IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }
        }

        public class SayNegativeResponse : IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }
        }

        public class UpdateClientResponse : IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }

            /// <summary>
            /// Filled only from the server's JSON. On any failure path these keep their defaults:
            /// false and null.
            /// </summary>
            public bool update { get; set; }
            public string version { get; set; }
            public string downloadUrl { get; set; }
        }
        
        public static async Task<SayRogerResponse> sayRogerAsync(string taskId)
        {
            dynamic body = new ExpandoObject();
            // The whole AuthObj object goes under the password key, not just its password string.
            body.password = AuthObj;
            body.taskId = taskId;
            return await EprcAPIShared.PostEPRCGetJson<SayRogerResponse>("sayRoger", body).ConfigureAwait(false);
        }

        public static async Task<SayNegativeResponse> sayNegativeAsync(string taskId)
        {
            dynamic body = new ExpandoObject();
            body.password = AuthObj;
            body.taskId = taskId;
            return await EprcAPIShared.PostEPRCGetJson<SayNegativeResponse>("sayNegative", body).ConfigureAwait(false);
        }

        public static async Task<UpdateClientResponse> UpdateClientAsync(Version version)
        {
            dynamic body = new ExpandoObject();
            body.password = AuthObj;
            body.version = version.ToString(3);
            //they store these settings in global state for some inexplicable reason so lets reload them to pick up user
            // changes.
            Settings.Reload();
            // Reloading before the post means wsdl_url and the proxy settings read inside
            // PostEPRCGetJson reflect the latest saved values.
            return await EprcAPIShared.PostEPRCGetJson<UpdateClientResponse>("clientUpdate", body).ConfigureAwait(false);
        }

        /// <summary>
        /// The new() constraint lets every early return build a fresh response. testingProxy skips
        /// only the empty-password check.
        /// </summary>
        public static async Task<TEprcAPIResponseType> PostEPRCGetJson<TEprcAPIResponseType>(string eprcFunction, object content, bool testingProxy = false)
                              where TEprcAPIResponseType : IEPRCJsonAPIResponse, new()
        {
            string eprcFunctionURL = Settings.wsdl_url + eprcFunction;

            // A blank or whitespace-only password short-circuits with NOPASSWORD in both fields,
            // and no request is sent.
            if ((AuthObj.password.Trim() == "") && (testingProxy != true))
            {
                var _ret = new TEprcAPIResponseType();
                _ret.badresult = "NOPASSWORD";
                _ret.result = "NOPASSWORD";

                return _ret;
            }

            // A non-empty password must start with "@", so "abc" yields ILLEGALPASSWORD. When
            // testingProxy lets an empty password through, Length is 0 and this check is skipped
            // as well.
            if ((AuthObj.password.Length > 0) && (AuthObj.password.Substring(0, 1) != "@"))
            {
                var _ret = new TEprcAPIResponseType();
                _ret.badresult = "ILLEGALPASSWORD";
                _ret.result = "ILLEGALPASSWORD";

                return _ret;
            }

            var EPRCResponseObj = new TEprcAPIResponseType();            

            HttpResponseMessage resp = null;

            try
            {
                resp = await WebRequestFactory.PostAsync(eprcFunctionURL, content).ConfigureAwait(false);
            }
            catch (TaskCanceledException exTask)
            {
                EPRCResponseObj.result =
                    $"TaskCanceledException. Canceltoken was canceled: {exTask.CancellationToken.IsCancellationRequested} " +
                    $"{exTask.Message} {exTask.InnerException?.Message ?? "No Inner exception."}" +
                    $" : in PostEPRCGetJson method. Request was sent to: {eprcFunctionURL}" +
                    $" Proxysetting in use: {Settings.ProxyMode}" +
                    $"{(Settings.ProxyMode == 2 ? " ProxyUrl in use: " + Settings.Proxy2Address : "")}";

                EPRCResponseObj.badresult = "CONNEXP";

                return EPRCResponseObj;
            }
            catch (Exception ex)
            {
                // Credential-loading failures are recognised only by the "NOCRED" text in the
                // exception message. Mode 2 gets the NOCRED2 variant.
                if (ex.Message.Contains("NOCRED"))
                {
                    EPRCResponseObj.result = $"Trying to use proxy mode {Settings.ProxyMode}. Exception while loading credentials. Exception: " + ex.Message;
                    EPRCResponseObj.badresult = Settings.ProxyMode == 2 ? "NOCRED2" : "NOCRED";
                }

                // A 407 in the outer or inner message gives BADCRED; any other failure CONNEXP.
                else if ((ex.Message.Contains("407"))
                    || ((ex.InnerException != null) && (ex.InnerException.Message.Contains("407"))))
                {
                    EPRCResponseObj.result = $"ProxyMode {Settings.ProxyMode}. Proxy auth required. 407. Exception: " + ex.Message;
                    EPRCResponseObj.badresult = Settings.ProxyMode == 2 ? "BADCRED2" : "BADCRED";
                } 
                else
                {
                    EPRCResponseObj.result =
                        $"{ex.Message} {ex.InnerException?.Message ?? "No Inner exception."}" +
                        $" : in PostEPRCGetJson method. Request was sent to: {eprcFunctionURL}" +
                        $" Proxysetting in use: {Settings.ProxyMode}" +
                        $" ProxyUrl in use: {(Settings.ProxyMode == 2 ? Settings.Proxy2Address : Settings.Proxy1Address)}";

                    EPRCResponseObj.badresult = "CONNEXP";
                }
                
                return EPRCResponseObj;
            }

            string dirtyJson = "";
            
            try
            {
                // The rest of the try block, including the JSON parse, runs only after a request
                // that did not throw. The HTTP status code is never checked.
                dirtyJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                
                // Bodies may carry leading non-JSON text. For example "notice{\"result\":\"ok\"}"
                // gives jsonLoc 6, and parsing starts at the brace.
                int jsonLoc = dirtyJson.IndexOf("{");

                if (jsonLoc >= 0)
                {
                    var cleanJson = dirtyJson.Substring(jsonLoc, dirtyJson.Length - jsonLoc);                    
                   
                    JsonSerializerSettings settings = new JsonSerializerSettings();
                    settings.NullValueHandling = NullValueHandling.Ignore;
                    EPRCResponseObj = JsonConvert.DeserializeObject<TEprcAPIResponseType>(cleanJson, settings);
                    
                    // When text preceded the JSON, badresult is overwritten with the whole raw
                    // body and URL. This replaces any badresult the server sent, even though
                    // result still comes from the parsed JSON.
                    if (jsonLoc > 0)
                    {
                        EPRCResponseObj.badresult = $"{dirtyJson} server url: {eprcFunctionURL}";
                    }

                }
                else
                {
                    // A body with no "{" at all, including an empty body, is reported as "No JSON"
                    // with the raw text kept in badresult.
                    EPRCResponseObj.result = "No JSON";
                    EPRCResponseObj.badresult = $"{dirtyJson} server url: {eprcFunctionURL}";
                }
            }
            catch (Exception ex)
            {
                //try to capture JSON error.
                EPRCResponseObj.result = ex.Message + $" server url: {eprcFunctionURL}";

                EprcAPIShared.logger.Warn($"Bad JSON: {dirtyJson}");
                
                return EPRCResponseObj;
            }

            // Guards against the deserializer producing null, so callers always get a non-null
            // object back.
            if (EPRCResponseObj == null)
            {
                EPRCResponseObj = new TEprcAPIResponseType();
                EPRCResponseObj.result = $"Internal EPRC server error! server url: {eprcFunctionURL}";
            }

            return EPRCResponseObj;
        }
    }
}
