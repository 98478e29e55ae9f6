/*
 * Sends JSON GET and POST requests to the server through one shared HttpClient whose proxy setup
 * is chosen by Settings.ProxyMode. Before the first request, after a failed one, or when the mode
 * changes, the matching ProxyModes entry probes Settings.wsdl_url and replaces Client with one
 * that reached it. Later calls reuse that Client until an HttpRequestException clears
 * ProxySuccess. Mode 1 walks SystemProxyStrategies, which can fall back to the Internet Explorer
 * proxy read through WinHTTP in GetIeProxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Easy.Logger;
using Easy.Logger.Interfaces;
using Newtonsoft.Json;
using PageControlSpoolMonitor.Properties;

namespace PageControlSpoolMonitor
{
    internal static class WebRequestFactory
    {
        // Abstracting away Log4Net
        private static readonly ILogService logService = Log4NetService.Instance;
        private static readonly IEasyLogger logger = logService.GetLogger("WebRequestFactory");
        private static readonly PageControlSpoolMonitor.Properties.Settings Settings = PageControlSpoolMonitor.Properties.Settings.Default;

        /// <summary>
        /// Set after a probe of the current mode succeeds and cleared when a probe or request
        /// fails; while false, the next request probes first.
        /// </summary>
        private static bool ProxySuccess = false;
        /// <summary>
        /// Mode of the last probe; it starts at 0, which is not a ProxyModes key.
        /// </summary>
        private static byte prevProxyMode = 0;

        private static HttpClientHandler ClientHandler = new HttpClientHandler { UseDefaultCredentials = true, Proxy = WebRequest.DefaultWebProxy };
        /// <summary>
        /// Null until a ProxyModes probe assigns it; GetAsync and PostAsync only send after that
        /// check, through whichever client the last probe built.
        /// </summary>
        private static HttpClient Client;

        // ProxyModes
        // mode 1: try the system proxy strategies in turn, until one reaches the server
        // mode 2: proxy2 address and credentials from Settings
        private static Dictionary<int, Func<Task<string>>> ProxyModes = new Dictionary<int, Func<Task<string>>>
        {
            { 1, async () =>
                {
                    // Each strategy gets a fresh client with a 4-minute timeout and must answer a
                    // GET of wsdl_url with a success status; the first that does stays in Client.
                    for(int i=0; i < SystemProxyStrategies.Length; i++) { 
                        try 
                        {  
                            Client = new HttpClient(SystemProxyStrategies[i].Invoke()) { Timeout = TimeSpan.FromMinutes(4) };
                            (await Client.GetAsync(Settings.wsdl_url).ConfigureAwait(false)).EnsureSuccessStatusCode();
                        }
                        catch(Exception e){
                            logger.Warn("SystemProxyStrategies level: " + i + " Exception: " + e.Message);
                            // A failure on the last strategy rethrows its exception, so a mode 1
                            // probe fails only when all three strategies failed.
                            if((SystemProxyStrategies.Length-1) == i) { throw; }
                            continue;
                        }
                        break;
                    }
                    return "OK";
                }
            },
            { 2, async () =>
                {
                    WebProxy webProxy = new WebProxy(Settings.Proxy2Address);
                    // Credentials are set only when Proxy2Credentials is false and a username is
                    // stored; an empty password becomes an empty string without decrypting, and
                    // any decryption error reaches the caller as NOCRED2.
                    if(!Settings.Proxy2Credentials && Settings.Proxy2Username != "" )
                    {
                        try { webProxy.Credentials = new NetworkCredential(Crypto.DecryptStringAES(Settings.Proxy2Username, "CHANGE_ME_PROXY_KEY"), (Settings.Proxy2Password != "" ? Crypto.DecryptStringAES(Settings.Proxy2Password, "CHANGE_ME_PROXY_KEY") : "")); }
                        catch (Exception e) { logger.Error("Trying to use proxy mode 2. Exception while loading credentials. Exception: " + e ); throw new Exception("NOCRED2"); }
                    }
                    // This replaces the shared ClientHandler field, and a failed probe is not
                    // caught here, so it propagates out of the request.
                    ClientHandler = new HttpClientHandler { Proxy = webProxy };
                    Client = new HttpClient(ClientHandler) { Timeout = TimeSpan.FromMinutes(4) };
                    (await Client.GetAsync(Settings.wsdl_url).ConfigureAwait(false)).EnsureSuccessStatusCode();
                    return "OK";
                }
            }
        };

        private static Func<HttpClientHandler>[] SystemProxyStrategies = {
                // strategy 1: no proxy
                () => { return new HttpClientHandler(); },
                // strategy 2: proxy1 from Settings, else IE proxy, without credentials
                () => { string proxyString = Settings.Proxy1Address.Length > 3 && Settings.Proxy1Address != Settings.wsdl_url ?  Settings.Proxy1Address : null;
                    proxyString = proxyString ?? GetIeProxy();
                    return new HttpClientHandler { Proxy = new WebProxy(proxyString) };
                },
                // strategy 3: proxy1 from Settings, else IE proxy, with proxy1 credentials from Settings
                () => { string proxyString = Settings.Proxy1Address.Length > 3 && Settings.Proxy1Address != Settings.wsdl_url ?  Settings.Proxy1Address : null;
                    proxyString = proxyString ?? GetIeProxy();
                    WebProxy webProxy = new WebProxy(proxyString);
                    // Same address choice as strategy 2, plus decrypted Proxy1 credentials when a
                    // username is stored; a decryption failure becomes NOCRED1, which mode 1
                    // handles like any other failed strategy.
                    if(Settings.Proxy1Username != "" )
                    {
                        try { webProxy.Credentials = new NetworkCredential(Crypto.DecryptStringAES(Settings.Proxy1Username, "CHANGE_ME_PROXY_KEY"), (Settings.Proxy1Password != "" ? Crypto.DecryptStringAES(Settings.Proxy1Password, "CHANGE_ME_PROXY_KEY") : "")); }
                        catch (Exception e) { logger.Error("Trying to use proxy mode 1. Exception while loading credentials from Settings. Exception: " + e ); throw new Exception("NOCRED1"); }
                    }
                    return new HttpClientHandler { Proxy = webProxy };
                }
            };

        static WebRequestFactory()
        {
            // Runs once, on first use of the class, and adds the callback to the process-wide
            // ServicePointManager only when AllowBadSsl is set, so changing that setting later has
            // no effect.
            if (Settings.AllowBadSsl) { ServicePointManager.ServerCertificateValidationCallback += RemoteCertValidate; }
        }
        private static bool RemoteCertValidate(object sender,System.Security.Cryptography.X509Certificates.X509Certificate certificate,System.Security.Cryptography.X509Certificates.X509Chain chain,System.Net.Security.SslPolicyErrors sslpolicyerrors){
            if (sslpolicyerrors == System.Net.Security.SslPolicyErrors.None) { return true; }
            var request = sender as HttpWebRequest;
            Uri serverUri;
            return request != null && request.RequestUri != null
                && Uri.TryCreate(Settings.wsdl_url, UriKind.Absolute, out serverUri)
                && string.Equals(request.RequestUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase);
        }


        [DllImport("winhttp.dll", SetLastError = true)] private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WinhttpCurrentUserIeProxyConfig pProxyConfig);

        public static async Task<HttpResponseMessage> GetAsync(string url) 
        {
            return await CreateOrUseProxyAndEnsureHttpRequestSuccessAsync(
                async (urlq,obj) => {
                    // The lambda ignores its parameters and sends the captured url through Client
                    // as left by the probe.
                    return await Client.GetAsync(url);
                }, url
            ).ConfigureAwait(false);
        }
        public static async Task<HttpResponseMessage> PostAsync(string url, object content) 
        {
            return await CreateOrUseProxyAndEnsureHttpRequestSuccessAsync(
                async (urlq, obj) => {
                    // Content is serialised anew on each invocation; a null content object sends a
                    // POST with no body.
                    return await Client.PostAsync(url, CreateHttpContent(content));
                }, url, content
            ).ConfigureAwait(false);
        }

        /*************************************************************************
         * HELPERS 
         *************************************************************************/

        private static async Task<HttpResponseMessage> CreateOrUseProxyAndEnsureHttpRequestSuccessAsync(Func<string,object,Task<HttpResponseMessage>> HttpRequestFunc, string url, object content = null)
        {   
            // if proxy not successfull before, or we switched to a different proxy mode
            if( !ProxySuccess || prevProxyMode != Settings.ProxyMode ) 
            {
                // Cleared before probing so that a probe that throws leaves the next request to
                // probe again; an unknown ProxyMode throws KeyNotFoundException at the dictionary
                // lookup.
                ProxySuccess = false;
                prevProxyMode = Settings.ProxyMode;
                if((await ProxyModes[Settings.ProxyMode].Invoke()) == "OK"){ ProxySuccess = true;}
            }

            prevProxyMode = Settings.ProxyMode;
            try 
            {
                var httpResp = await HttpRequestFunc.Invoke(url, content).ConfigureAwait(false);
                // Non-success status codes become HttpRequestException here, so they also reset
                // ProxySuccess below.
                httpResp.EnsureSuccessStatusCode();
                return httpResp;
            }
            catch(HttpRequestException e){
                logger.Error("ProxyMode " + Settings.ProxyMode + e.Message);
                // Only HttpRequestException forces a new probe; other exceptions, such as a
                // timeout cancellation, pass through and the current client is kept.
                ProxySuccess = false;
                throw;
            }
        }// CreateOrUseProxyAndEnsureHttpRequestSuccessAsync

        private static HttpContent CreateHttpContent(object content)
        {
            HttpContent httpContent = null;
            if (content != null)
            {
                // The stream is not disposed here, because StreamContent reads it when the request
                // is sent.
                var ms = new MemoryStream();
                SerializeJsonIntoStream(content, ms);
                // Rewound after writing; otherwise StreamContent would start at the end and send
                // an empty body.
                ms.Seek(0, SeekOrigin.Begin);
                httpContent = new StreamContent(ms);
                httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            return httpContent;
        }
        private static void SerializeJsonIntoStream(object value, Stream stream)
        {
            // UTF-8 without a byte-order mark, with leaveOpen true so disposing the writer does
            // not close the MemoryStream that CreateHttpContent still needs.
            using (var sw = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            using (var jtw = new JsonTextWriter(sw) { Formatting = Newtonsoft.Json.Formatting.None })
            {
                var js = new JsonSerializer();
                js.Serialize(jtw, value);
                jtw.Flush();
            }
        }
        private static string GetIeProxy() 
        {
            string IEproxy = null;
            try
            {
                WinhttpCurrentUserIeProxyConfig IEproxyConfig = new WinhttpCurrentUserIeProxyConfig();
                WinHttpGetIEProxyConfigForCurrentUser(ref IEproxyConfig);

                if( IEproxyConfig.Proxy != null ) 
                { 
                    // A list such as http=p1:8080;https=p2:8443 is split and the entry for the
                    // wsdl_url scheme taken: an https URL yields p2:8443, an http URL the first
                    // entry starting with http, here p1:8080.
                    if(IEproxyConfig.Proxy.Contains(";"))
                    {
                    string[] proxyList = IEproxyConfig.Proxy.Split(';');
                    string httpsProxy = "";
                    if(Settings.wsdl_url.StartsWith("https", System.StringComparison.CurrentCulture)){
                        httpsProxy = proxyList.Where(w => w.StartsWith("https")).FirstOrDefault();
                        // When no entry matches, FirstOrDefault gives null and Replace throws; the
                        // catch below logs it and the method returns null.
                        httpsProxy = httpsProxy.Replace("https=","");
                    }
                    else {
                        httpsProxy = proxyList.Where(w => w.StartsWith("http")).FirstOrDefault();
                        httpsProxy = httpsProxy.Replace("http=","");
                    }
                    IEproxy = httpsProxy;
                    }
                    else if(IEproxyConfig.Proxy.Length > 3)
                    {
                        // A single entry longer than 3 characters is used unchanged; shorter or
                        // missing values leave the result null.
                        IEproxy = IEproxyConfig.Proxy;
                    }
                    
                }
                logger.Trace("WinHttpGetIEProxyConfigForCurrentUser proxy: " + IEproxyConfig.Proxy);
            }
            catch (Exception ex){ logger.Error("Error with WinHttpGetIEProxyConfigForCurrentUser. Exception: " + ex.Message);}

            return IEproxy;
        }

    } // class WebRequestFactory
} // ns PageControlSpoolMonitor
