/*
 * Tests the check-in print service in three ways: its local HTTP API hosted by ServiceMain, the
 * printer status read from CUPS, and remote printing from queue rows on the platform server.
 * Printing goes through RecordingPrinterProvider, which gives each job a preview PrintDocument and
 * records every page's orientation and paper name instead of printing. Labels builds requests from
 * signed PNG labels and makes sure the CUPS PDF queue exists, because page settings come from that
 * queue. LabelPrinter.PrinterProvider is a static shared by all tests, so each test sets it and
 * puts a new PrinterProvider back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using CheckinManager.PrintService;
using CheckinManager.PrintService.Models;
using CheckinManager.PrintService.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorriTia.RESTAPIWrapper;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Records each print job's pages instead of sending them to a printer.
    /// </summary>
    public sealed class RecordingPrinterProvider : IPrinterProvider
    {
        /// <summary>
        /// One list per CreatePrintDocument call, holding that job's page descriptions in print
        /// order.
        /// </summary>
        public readonly List<List<string>> Jobs = new List<List<string>>();

        public RecordingPrinterProvider()
        {
            // The labels still go to the PDF queue's settings: its paper sizes.
            Labels.EnsurePdfQueue();
        }

        /// <summary>
        /// Only the PDF queue is offered as a printer.
        /// </summary>
        public IEnumerable<string> GetPrinterList() { return new[] { "PDF" }; }

        public IEnumerable<PrinterDescription> GetPrinterDescriptions() { throw new NotSupportedException(); }

        public PrintDocument CreatePrintDocument()
        {
            var pages = new List<string>();
            Jobs.Add(pages);
            // PreviewPrintController renders pages in memory, so PrintPage fires for each page
            // without any output reaching a printer.
            var document = new PrintDocument { PrintController = new PreviewPrintController() };
            // Records the page settings the print code chose, for example "Landscape A5".
            document.PrintPage += (s, e) => pages.Add((e.PageSettings.Landscape ? "Landscape " : "Portrait ") + e.PageSettings.PaperSize.PaperName);
            return document;
        }
    }

    /// <summary>
    /// Exposes the protected OnStart and OnStop, so tests can start and stop the service
    /// in-process.
    /// </summary>
    public sealed class TestService : ServiceMain
    {
        public void Start() { OnStart(null); }
        public void StopHost() { OnStop(); }
    }

    public static class Labels
    {
        /// <summary>Makes sure CUPS runs with its PDF queue, as the start script does.</summary>
        public static void EnsurePdfQueue()
        {
            // lpstat fails when the queue is missing; only then does the shell start cupsd, wait
            // two seconds, and add the PDF queue backed by cups-pdf.
            Shell("lpstat -p PDF || { cupsd; sleep 2; lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd; }");
        }

        public static void Shell(string command)
        {
            // The command is placed inside double quotes for sh -c, so it must not contain double
            // quotes itself.
            using (var process = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Reading the output to its end before WaitForExit keeps the child process from
                // blocking on a full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Draws the text in black on a white 120×60 bitmap, encodes the bitmap as base64 PNG, and
        /// signs it with HmacHelper over the data and a fixed UTC timestamp.
        /// </summary>
        public static PrintLabelModel Signed(string text)
        {
            using (var bitmap = new Bitmap(120, 60))
            using (var stream = new MemoryStream())
            {
                // The Graphics object is disposed before Save, so the drawing is finished before
                // the bitmap is encoded.
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawString(text, SystemFonts.DefaultFont, Brushes.Black, 4, 20);
                }
                bitmap.Save(stream, ImageFormat.Png);
                var data = Convert.ToBase64String(stream.ToArray());
                var timestamp = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
                return new PrintLabelModel { LabelData = data, Timestamp = timestamp, Signature = HmacHelper.Sign(data, timestamp) };
            }
        }

        public static PrintRequestModel Request(bool cutter, params PrintLabelModel[] labels)
        {
            // Every request targets the PDF queue in landscape A5; cutter decides whether the
            // labels share one job.
            return new PrintRequestModel { PrinterName = "PDF", Configuration = new LabelSetConfigModel { Orientation = "Landscape", Size = "A5", Cutter = cutter }, Labels = labels };
        }
    }

    /// <summary>
    /// Used as a class fixture, so xUnit creates one instance for all LocalApiTests and disposes it
    /// after them, binding the port only once.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        public const string BaseUri = "http://127.0.0.1:18092";
        private readonly TestService _service = new TestService();
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(BaseUri) };

        public RunningService()
        {
            Labels.EnsurePdfQueue();
            // The settings are assigned before Start so that the host starts with this address and
            // these origins.
            Settings.Default.BaseUri = BaseUri;
            // The allowed origins are comma-separated and may use * for the subdomain part;
            // Cors_EchoesWildcardMatchedOrigins_AndNoOthers checks the matching.
            Settings.Default.AllowedOrigin = "http://localhost, https://*.example.org";
            _service.Start();
        }

        public void Dispose()
        {
            _service.StopHost();
        }
    }

    public class LocalApiTests : IClassFixture<RunningService>
    {
        private readonly HttpClient _client;
        /// <summary>
        /// A new recorder for each test, because xUnit creates a new instance per test, so Jobs
        /// starts empty every time.
        /// </summary>
        private readonly RecordingPrinterProvider _printer = new RecordingPrinterProvider();

        public LocalApiTests(RunningService service)
        {
            _client = service.Client;
        }

        private HttpResponseMessage Print(PrintRequestModel request)
        {
            // The provider is a static, so it is swapped in only for this call and restored in
            // finally even if the request throws.
            LabelPrinter.PrinterProvider = _printer;
            try
            {
                // Blocks on Result; the jobs are checked right after the call returns, so they
                // must be recorded by the time the service answers.
                return _client.PostAsync("print/print", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).Result;
            }
            finally
            {
                LabelPrinter.PrinterProvider = new PrinterProvider();
            }
        }

        [Fact]
        public void Ping_AnswersVersionAndMachine()
        {
            var ping = JsonConvert.DeserializeObject<PrintServicePingResponseModel>(_client.GetStringAsync("print/ping").Result);
            // The reported version is the ServiceMain assembly's version.
            Assert.Equal(typeof(ServiceMain).Assembly.GetName().Version.ToString(), ping.Version);
            Assert.Equal(Environment.MachineName, ping.MachineName);
        }

        [Fact]
        public void Printers_ListsInstalledPrintersWithStatus()
        {
            var printers = JArray.Parse(_client.GetStringAsync("print/printers").Result);
            var pdf = printers.Single(p => (string)p["Name"] == "PDF");
            // Status is compared as an integer, because the JSON carries the enum as a number.
            Assert.Equal((int)PrinterStatuses.Ok, (int)pdf["Status"]);
        }

        [Fact]
        public void Print_DrawsOneLabelAPageInOneJob_OrOneJobEachWithCutter()
        {
            // Without a cutter, two labels make one job of two landscape A5 pages.
            Assert.True(Print(Labels.Request(false, Labels.Signed("Jane"), Labels.Signed("Rick"))).IsSuccessStatusCode);
            Assert.Equal(new[] { "Landscape A5", "Landscape A5" }, _printer.Jobs.Single());

            // With a cutter, each label is its own job: the earlier call's one job plus two new
            // ones makes three, each with a single page.
            Assert.True(Print(Labels.Request(true, Labels.Signed("Jane"), Labels.Signed("Rick"))).IsSuccessStatusCode);
            Assert.Equal(3, _printer.Jobs.Count);
            Assert.All(_printer.Jobs.Skip(1), job => Assert.Single(job));
        }

        [Fact]
        public void Print_RefusesABadSignatureOrAnEmptyRequest_AndPrintsNothing()
        {
            // The signature and timestamp are Rick's, but the data comes from another label, so
            // the HMAC no longer matches.
            var forged = Labels.Signed("Rick");
            forged.LabelData = Labels.Signed("Mallory").LabelData;
            // One bad label makes the whole request fail with 400, including Jane's valid label.
            Assert.Equal(400, (int)Print(Labels.Request(false, Labels.Signed("Jane"), forged)).StatusCode);
            // An empty label list and a blank printer name are also refused with 400.
            Assert.Equal(400, (int)Print(Labels.Request(false)).StatusCode);
            var noPrinter = Labels.Request(false, Labels.Signed("Jane"));
            noPrinter.PrinterName = " ";
            Assert.Equal(400, (int)Print(noPrinter).StatusCode);
            // None of the refused requests started a job.
            Assert.Empty(_printer.Jobs);
        }

        [Fact]
        public void Cors_EchoesWildcardMatchedOrigins_AndNoOthers()
        {
            // Sends a request with an Origin and a preflight method header, and returns the single
            // Access-Control-Allow-Origin value, or null when the header is absent.
            string AllowedOrigin(HttpMethod method, string origin)
            {
                var request = new HttpRequestMessage(method, "print/ping");
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "POST");
                var response = _client.SendAsync(request).Result;
                return response.Headers.TryGetValues("Access-Control-Allow-Origin", out IEnumerable<string> values) ? values.Single() : null;
            }

            // The wildcard entry matches a host under the allowed domain, and the origin is echoed
            // for both a plain GET and an OPTIONS preflight.
            Assert.Equal("https://checkin.example.org", AllowedOrigin(HttpMethod.Get, "https://checkin.example.org"));
            Assert.Equal("https://checkin.example.org", AllowedOrigin(HttpMethod.Options, "https://checkin.example.org"));
            // No match: the host begins with the allowed domain but ends in a different one.
            Assert.Null(AllowedOrigin(HttpMethod.Get, "https://example.org.evil.test"));
            // localhost is listed without a port, so this origin on port 9999 gets no header.
            Assert.Null(AllowedOrigin(HttpMethod.Options, "http://localhost:9999"));
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void StartHostsTheApi_AndStopEndsIt()
        {
            // Uses a different port from RunningService, so this host does not clash with the
            // fixture's host.
            Settings.Default.BaseUri = "http://127.0.0.1:18093";
            var service = new TestService();
            service.Start();
            var client = new HttpClient { BaseAddress = new Uri(Settings.Default.BaseUri) };
            Assert.True(client.GetAsync("print/ping").Result.IsSuccessStatusCode);
            service.StopHost();
            // After the stop nothing is listening on the port, so the request throws.
            Assert.ThrowsAny<Exception>(() => client.GetAsync("print/ping").Result);
        }

        [Fact]
        public void PrinterStatus_FollowsTheQueueState()
        {
            Labels.EnsurePdfQueue();
            try
            {
                // A disabled queue reads as Warning, and a queue that also rejects jobs reads as
                // Error.
                Labels.Shell("cupsdisable PDF");
                Assert.Equal(PrinterStatuses.Warning, WMIPrinterHelper.GetPrinterInfo("PDF"));
                Labels.Shell("cupsreject PDF");
                Assert.Equal(PrinterStatuses.Error, WMIPrinterHelper.GetPrinterInfo("PDF"));
            }
            finally
            {
                // Enabling and accepting in finally returns the queue to its normal state, which
                // the next line checks as Ok.
                Labels.Shell("cupsenable PDF; cupsaccept PDF");
            }
            Assert.Equal(PrinterStatuses.Ok, WMIPrinterHelper.GetPrinterInfo("PDF"));
        }
    }

    public class RemotePrintingTests : IDisposable
    {
        private const string QueueTable = "Checkin_Print_Queue_Items";
        private readonly IPowerApiClient _api;
        private readonly RecordingPrinterProvider _printer = new RecordingPrinterProvider();
        /// <summary>
        /// A fresh directory for each test instance, so the log text read back belongs only to this
        /// test.
        /// </summary>
        private readonly string _eventLog = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));

        public RemotePrintingTests()
        {
            Platform.Ensure();
            // Points Mono's event log at that directory, so entries the service writes end up as
            // files there.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _eventLog);
            _api = PowerApi.CreateApiClient("testhost");
            // The service takes its platform domain from this setting; Dispose empties it again.
            Settings.Default.DomainHostName = "testhost";
            LabelPrinter.PrinterProvider = _printer;
        }

        public void Dispose()
        {
            Settings.Default.DomainHostName = string.Empty;
            LabelPrinter.PrinterProvider = new PrinterProvider();
        }

        private string Logged()
        {
            // Joins the text of every file under the log directory, or returns empty text when
            // nothing has been logged yet.
            return Directory.Exists(_eventLog) ? string.Concat(Directory.GetFiles(_eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText)) : string.Empty;
        }

        private int Queue(PrintRequestModel request)
        {
            // The queue row holds the item as JSON text with a new unique ID.
            var item = new JavaScriptSerializer().Serialize(new PrintQueueItem { ItemUniqueId = Guid.NewGuid().ToString(), PrintRequest = request });
            // The row is tagged with this machine's name, so this machine's service picks it up.
            return (int)((dynamic)_api.PostRecord(new APICreateRequest { Table = QueueTable, Record = new { Machine_Name = Environment.MachineName, Print_Queue_Item = item } })).Checkin_Print_Queue_Item_ID;
        }

        [Fact]
        public void UpdateStatus_WritesOneRowPerMachine_UpdatedInPlace()
        {
            // Two calls must leave a single row, because the second call updates the first one in
            // place.
            RemotePrintingManager.UpdateStatus();
            RemotePrintingManager.UpdateStatus();

            // The machine name is encoded with ApiEncodeHelper before it goes inside the quoted
            // filter.
            var rows = _api.GetCollection(new APIQueryRequest { Table = "Checkin_Print_Services", Filter = "Machine_Name='" + ApiEncodeHelper.Encode(Environment.MachineName) + "'" });
            var status = new JavaScriptSerializer().Deserialize<PrintServiceStatusModel>((string)((dynamic)rows.Single()).Status);
            Assert.Equal(new[] { "PDF" }, status.Printers);
            Assert.Equal(typeof(ServiceMain).Assembly.GetName().Version.ToString(), status.Version);
            // LastUpdatedTime must be less than one minute old.
            Assert.True(DateTime.UtcNow - status.LastUpdatedTime.ToUniversalTime() < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void PollQueue_PrintsThisMachinesItems_AndRemovesThem()
        {
            var printed = Queue(Labels.Request(false, Labels.Signed("Jane"), Labels.Signed("Rick")));
            var forged = Labels.Signed("Rick");
            // A signature of forty zeros does not match the label, so this item is refused.
            forged.Signature = new string('0', 40);
            var refused = Queue(Labels.Request(false, forged));
            // A row for another machine, with an empty object as its payload, must be left in
            // place.
            var other = _api.PostRecord(new APICreateRequest { Table = QueueTable, Record = new { Machine_Name = "OTHER-PC", Print_Queue_Item = "{}" } });

            // The second poll checks that items are gone after the first: there is still only one
            // job, with two pages.
            RemotePrintingManager.PollQueue().Wait();
            RemotePrintingManager.PollQueue().Wait();

            Assert.Equal(2, _printer.Jobs.Single().Count);
            var left = _api.GetCollection(new APIQueryRequest { Table = QueueTable }).Select(r => (int)((dynamic)r).Checkin_Print_Queue_Item_ID).ToList();
            Assert.DoesNotContain(printed, left);
            Assert.DoesNotContain(refused, left);
            Assert.Single(left);
            // The refused item is logged exactly once.
            Assert.Single(Regex.Matches(Logged(), "Print queue item .* was refused"));
        }

        [Fact]
        public void Failures_AreLogged_AndNotThrown()
        {
            // An unknown host is logged as a missing domain configuration, and both calls return
            // without throwing.
            Settings.Default.DomainHostName = "nosuchhost";
            RemotePrintingManager.UpdateStatus();
            RemotePrintingManager.PollQueue().Wait();
            Assert.Contains("Domain configuration not found!", Logged());

            // With no host set, neither call writes to the log, so the logged text stays the same.
            Settings.Default.DomainHostName = string.Empty;
            var logged = Logged();
            RemotePrintingManager.UpdateStatus();
            RemotePrintingManager.PollQueue().Wait();
            Assert.Equal(logged, Logged());
        }
    }
}
