/*
 * Test helpers: the add-in as the host joins it (cloud settings set, EVRITRA_ROOT and the working
 * directory at a fresh temporary folder, composed through MEF), and an HttpListener on loopback
 * that stands in for the collection server and records each posted body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;
using GenericTelemetryAddin.Entry;
using GenericTelemetryAddin.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenericTelemetryAddin.Tests
{
    internal sealed class Collector : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly BlockingCollection<string> _bodies = new BlockingCollection<string>();

        public Collector()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>
        /// Status codes to answer, in order, before the collector answers 200.
        /// </summary>
        public ConcurrentQueue<int> Answers { get; } = new ConcurrentQueue<int>();

        public JObject Next(int milliseconds = 15000)
        {
            return _bodies.TryTake(out var body, milliseconds) ? JObject.Parse(body) : null;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // The answer is taken before the body is handed to the test, which may then queue
                // the answer for the next post.
                context.Response.StatusCode = Answers.TryDequeue(out var status) ? status : 200;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    _bodies.Add(reader.ReadToEnd());
                }

                context.Response.Close();
            }
        }
    }

    internal sealed class AddinHarness : IDisposable
    {
        public const string AppKey = "companion-key";
        public const string AppName = "Companion";
        public const string VantageId = "com.evritra.companion";

        public AddinHarness(Action<JObject> configure = null)
        {
            Root = FreshRoot();
            Directory.SetCurrentDirectory(Root);
            Collector = new Collector();

            var settings = NewSettings(Collector.Url);
            configure?.Invoke(settings);
            AddinEnvironment.CloudSettings = new Dictionary<string, string>
            {
                ["AllSettings"] = settings.ToString(),
                ["TelemetryLabelHash"] = LabelHash
            };
            AddinEnvironment.OnExit = () => { };

            var container = new CompositionContainer(new AssemblyCatalog(typeof(AddinEntry).Assembly));
            Addin = (AddinEntry)container.GetExportedValue<IAddin>();
            // The upload thread's first pass runs at start; it ends by storing its time.
            WaitUntil(() => new RegistryHelper().QueryValue(Helper.HomeKey, Helper.LastTransmissionDate) != null);
        }

        /// <summary>
        /// SHA-256 of "Share usage data", the setup label that the cloud settings trust.
        /// </summary>
        public const string LabelHash = "30b4f3d19026ad58678293224efeaa7d1777c84b9b8314df38273eada9a8fdcb";

        public string Root { get; }

        public Collector Collector { get; }

        public AddinEntry Addin { get; }

        public static JObject NewSettings(string url)
        {
            return JObject.FromObject(new
            {
                ludpSettings = new
                {
                    adPolicy = new { container = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Metrics", item = "Collect", enabledValue = "1", disabledValue = "0" },
                    userPreference = new { container = @"HKEY_CURRENT_USER\Software\Evritra\Metrics", item = VantageId, enabledValue = "1", disabledValue = "0" },
                    geoMap = new[] { new { geo = "*", uri = url } },
                    skipError = new[] { 400 },
                    appWhiteList = new[] { new { appKey = AppKey, appName = AppName }, new { appKey = "Other-Key", appName = "Other" } }
                },
                dataRemainTime = "1.00:00:00",
                packageSize = 100,
                packagesPerUpload = 5000,
                transmissionInterval = "01:00:00"
            });
        }

        /// <summary>
        /// Points EVRITRA_ROOT, the stand-ins' service data, at a new temporary folder.
        /// </summary>
        public static string FreshRoot()
        {
            var root = Directory.CreateTempSubdirectory("addin-test-").FullName;
            Environment.SetEnvironmentVariable("EVRITRA_ROOT", root);
            return root;
        }

        public static string EventPayload(string eventName, string appVersion = "1.0", string appKey = AppKey, string appName = AppName)
        {
            return new JObject
            {
                ["AppKey"] = appKey,
                ["AppName"] = appName,
                ["AppVersion"] = appVersion,
                ["EventName"] = eventName,
                ["EData"] = "{\"page\":\"home\"}",
                ["EventDate"] = "2026-12-18T03:00:00Z"
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string[] EventNames(JObject body)
        {
            return body["events"].Select(e => (string)e["e_name"]).ToArray();
        }

        public static void WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        public Response Send(string contract, string command, string payload = null)
        {
            return Addin.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload }, null);
        }

        public Response Log(string command, string eventName, string appVersion = "1.0")
        {
            return Send("Vantage.Telemetry", command, EventPayload(eventName, appVersion));
        }

        public Response SetConsent(string state, string appId = VantageId)
        {
            return Send("MetricPreferences", "Set-AppMetricCollectionSettings",
                new JObject { ["lang"] = "en-US", ["app"] = new JObject { ["id"] = appId, ["metricCollectionState"] = state } }.ToString());
        }

        /// <summary>
        /// Asks for upload passes, a second apart while none posts (the store's writer thread may
        /// not have saved what was logged yet), and returns the first body posted, or null.
        /// </summary>
        public JObject Upload()
        {
            Thread.Sleep(300);
            for (var attempt = 0; attempt < 15; attempt++)
            {
                Send("Vantage.Telemetry", "ActiveUploading");
                var body = Collector.Next(1000);
                if (body != null)
                {
                    return body;
                }
            }

            return null;
        }

        /// <summary>
        /// The add-in's database file, named by joining folder and file with a backslash as the
        /// table brokers do.
        /// </summary>
        public string DbFile => Path.Combine(Root, "AddinData", "GenericTelemetryAddin") + "\\telemetry_data.db";

        /// <summary>
        /// Counts the rows in one of the add-in's event tables.
        /// </summary>
        public long StoredRows(string table)
        {
            using var db = new SQLiteConnection("Data Source=" + DbFile);
            db.Open();
            return (long)new SQLiteCommand("select count(*) from " + table, db).ExecuteScalar();
        }

        public void Dispose()
        {
            Addin.AddinMetricsUploader?.TryQuit();
            Collector.Dispose();
        }
    }
}
