/*
 * Tests parts of the monitor one at a time. Spool data is parsed through JobProcessor.
 * EprcAPIShared.PostEPRCGetJson is checked for its password and proxy checks and for how it
 * handles a reply. The AuthObj constructor is checked for how it renews StartId. Every test works
 * on Settings.Default, which later tests share, so the proxy test puts back what it changed.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PrinterQueueWatch;
using Xunit;
using Settings = PageControlSpoolMonitor.Properties.Settings;

namespace PageControlSpoolMonitor.Tests
{
    public class ProgramPartsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test case, so Env.Fresh() runs before each one.
        /// </summary>
        public ProgramPartsTests() { Env.Fresh(); }

        /// <summary>
        /// Each row is spool data in one printer language, with the pages, copies and
        /// DocumentDetails expected from it. PostScript takes pages from %%Pages and copies from
        /// NumCopies. The PJL rows take copies from QTY or the XCPT copies element. EJL takes pages
        /// from PAGES and copies from QT. The user named in the data is added after the language
        /// name. Every row whose data carries no page count expects 7. Data with no known header is
        /// reported as RAW, with no user.
        /// </summary>
        [Theory]
        [InlineData("%!PS-Adobe-3.0\n%%For: anna\n%%Pages: 3\n%%BeginNonPPDFeature: NumCopies 2\n", 3, 2, "POSTSCRIPT anna")]
        [InlineData("\u001b%-12345X@PJL JOB\n@PJL SET USERNAME = \"bela\"\n@PJL SET QTY=4\n@PJL ENTER LANGUAGE = PCL\n", 7, 4, "PCL bela")]
        [InlineData("@PJL JOB\n@PJL XCPT \t<copies syntax=\"integer\">5</copies>\n@PJL XCPT \t<job-originating-user-name syntax=\"name\" xml:space=\"preserve\">cecil</job-originating-user-name>\n@PJL ENTER LANGUAGE = PCLXL\n", 7, 5, "PCLXL cecil")]
        [InlineData("\u001b\u0001@EJL \n@EJL SET QT=2 DL=1\n@EJL JI USER=\"dora\" MACHINE=\"WS\"\n@EJL JI PAGES=\"6\"\n", 6, 2, "EJL dora")]
        [InlineData("binary data\n", 7, 1, "RAW")]
        [InlineData("@PJL ENTER LANGUAGE = PCL\n", 7, 1, "PCL")]
        public void SpoolFileGivesPagesCopiesAndUser(string spl, int pages, int copies, string details)
        {
            // The printer has to exist both in Env's spooler and as a repository row, because the
            // row's id is what the parsed print must carry as PrinterId.
            Env.AddPrinter("P1");
            long printerId = Repo.InsertPrinter(new Printer { CurrentName = "P1", PortName = "USB P1", Status = 1 });
            // Job 12 is the id that is looked up again through pmc.PrintJobs below.
            Env.WriteJob(12, "P1", spl);
            using (var pmc = new PrinterMonitorComponent())
            {
                pmc.AddPrinter("P1");
                Print print = new JobProcessor(pmc.PrintJobs[12], pmc).GetJobInfo();
                Assert.Equal((pages, copies, details), (print.Pages, print.Copies, print.DocumentDetails));
                Assert.Equal((int)printerId, print.PrinterId);
                // Workstation, user and timestamp stay the same for every row whatever the spool
                // data says, so they come from the job itself. The user named in the data only
                // shows up in DocumentDetails.
                Assert.Equal(("WS", "user", new DateTime(2026, 1, 2, 3, 4, 12)), (print.Workstation, print.User, print.Timestamp));
            }
        }

        /// <summary>
        /// The rows follow the checks in order. An empty password gives NOPASSWORD and one without
        /// a leading @ gives ILLEGALPASSWORD. One starting with @ gets as far as connecting, and
        /// with no server started on the port that ends in CONNEXP.
        /// </summary>
        [Theory]
        [InlineData("", "NOPASSWORD")]
        [InlineData("secret", "ILLEGALPASSWORD")]
        [InlineData("@secret", "CONNEXP")]
        public async Task PostRefusesBadPasswordsAndReportsNoServer(string password, string badresult)
        {
            Settings.Default.ProxyMode = 1;
            Settings.Default.password = password;
            Settings.Default.wsdl_url = $"http://127.0.0.1:{Env.FreePort()}/api/";
            var resp = await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("sayRoger", new { });
            Assert.Equal(badresult, resp.badresult);
        }

        [Fact]
        public async Task TextBeforeTheJsonIsKeptInBadresult()
        {
            string url = $"http://127.0.0.1:{Env.FreePort()}/api/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The listener answers GET with "up" and any other method with text followed by JSON.
            var serve = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    // GetContext blocks until a request arrives. Once listener.Close() runs, it
                    // throws inside this task, which is never awaited, so the loop ends without
                    // failing the test.
                    var ctx = listener.GetContext();
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(ctx.Request.HttpMethod == "GET" ? "up" : "Notice: x{\"result\":\"OK\"}");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            Settings.Default.ProxyMode = 1;
            Settings.Default.password = "@secret";
            Settings.Default.wsdl_url = url;
            var resp = await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("sayRoger", new { });
            listener.Close();
            // The JSON after the leading text is still parsed into result. badresult keeps the
            // whole raw body, followed by the server url joined with the function name.
            Assert.Equal("OK", resp.result);
            Assert.Equal("Notice: x{\"result\":\"OK\"} server url: " + url + "sayRoger", resp.badresult);
        }

        /// <summary>
        /// Proxy mode 2 without credentials but with a Proxy2Username that is plain text is refused
        /// with NOCRED2. The finally block restores mode 1 and an empty username for the tests that
        /// follow.
        /// </summary>
        [Fact]
        public async Task ProxyTwoWithAPlainUsernameIsNoCred2()
        {
            Settings.Default.password = "@secret";
            Settings.Default.ProxyMode = 2;
            Settings.Default.Proxy2Credentials = false;
            Settings.Default.Proxy2Address = "http://localhost:3128/";
            Settings.Default.Proxy2Username = "not a cipher";
            try
            {
                var resp = await EprcAPIShared.PostEPRCGetJson<EprcAPIShared.GeneralResponse>("sayRoger", new { });
                Assert.Equal("NOCRED2", resp.badresult);
            }
            finally
            {
                Settings.Default.ProxyMode = 1;
                Settings.Default.Proxy2Username = "";
            }
        }

        /// <summary>
        /// The AuthObj constructor checks StartId and renews it when needed. An empty value becomes
        /// a new id ending in -p. A GUID followed by -j is kept as it is. Thirty-two hex digits
        /// alone are renewed to end in -g. The same digits with a trailing letter are renewed to
        /// end in -j.
        /// </summary>
        [Theory]
        [InlineData("", "-p", true)]
        [InlineData("5f0c7a3e-1d2b-4c5d-8e9f-0a1b2c3d4e5f-j", "-j", false)]
        [InlineData("0123456789ABCDEF0123456789ABCDEF", "-g", true)]
        [InlineData("0123456789ABCDEF0123456789ABCDEFs", "-j", true)]
        public void StartIdCases(string startId, string suffix, bool renewed)
        {
            Settings.Default.StartId = startId;
            var auth = new AuthObj();
            string now = Settings.Default.StartId;
            Assert.EndsWith(suffix, now);
            Assert.Equal(renewed, now != startId);
            // identifier is always the MD5 hash of the StartId as stored after any renewal, not of
            // the value that was passed in.
            Assert.Equal(auth.CalculateMD5Hash(now), auth.identifier);
        }
    }
}
