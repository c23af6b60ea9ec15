/*
 * One test a job, each through the add-in as the host joins it: requests through HandleRequest,
 * scheduler events through OnSchedulerEvent, uploads to a loopback collector.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using GenericTelemetryAddin.Entry;
using GenericTelemetryAddin.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static GenericTelemetryAddin.Tests.AddinHarness;

namespace GenericTelemetryAddin.Tests
{
    /// <summary>
    /// Each test builds its own AddinHarness: a fresh EVRITRA_ROOT and working directory, its own
    /// loopback collector, and new cloud settings. The assembly turns off test parallelization
    /// because these, like AddinEnvironment, are process-wide state.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void LogEvent_is_stored_and_uploaded_under_consent_and_refused_without_it()
        {
            using var harness = new AddinHarness();
            harness.SetConsent("off");
            // The request is refused with error code 4 and nothing is stored. The upload below
            // expects only "Accepted".
            Assert.Equal(4, harness.Log("LogEvent", "Refused").ErrorCode);
            harness.SetConsent("on");
            Assert.Equal(0, harness.Log("LogEvent", "Accepted").ErrorCode);

            // Upload keeps asking for ActiveUploading passes, a second apart, until a body
            // arrives, for up to about 15 s.
            var body = harness.Upload();

            Assert.Equal(new[] { "Accepted" }, EventNames(body));
            Assert.Equal(AppKey, (string)body["app_info"]["a_key"]);
            // EData is sent as JSON text, yet e_data arrives as an object whose "page" can be
            // read. So the add-in parses EData before posting it.
            Assert.Equal("home", (string)body["events"][0]["e_data"]["page"]);

            // Another connection holds the file's write lock past the writer's 3 s busy timeout: the
            // batch waits in the queue and is stored with the next event. The pass that posted
            // "Accepted" ends first, so it has marked that event as sent.
            WaitUntil(() => !harness.Addin.AddinMetricsUploader.IsUpLoading);
            // Disposing this connection at the end of the block rolls back the empty transaction
            // and frees the file. The "Next" write can then succeed and carry "Waited" with it.
            using (var other = new SQLiteConnection("Data Source=" + harness.DbFile))
            {
                other.Open();
                using var transaction = other.BeginTransaction();
                harness.Log("LogEvent", "Waited");
                // The 6 s sleep is twice the writer's 3 s busy timeout, so the writer's attempt at
                // storing "Waited" fails while the lock is held.
                Thread.Sleep(TimeSpan.FromSeconds(6));
            }
            harness.Log("LogEvent", "Next");
            // Both events come in one body, in the order they were logged.
            Assert.Equal(new[] { "Waited", "Next" }, EventNames(harness.Upload()));
        }

        [Fact]
        public void LogEnforcedEvent_is_uploaded_while_consent_is_off()
        {
            using var harness = new AddinHarness();
            harness.SetConsent("off");

            // With consent off, the enforced command still returns 0. Its event is uploaded
            // anyway.
            Assert.Equal(0, harness.Log("LogEnforcedEvent", "Enforced").ErrorCode);

            Assert.Equal(new[] { "Enforced" }, EventNames(harness.Upload()));
        }

        [Fact]
        public void LogEnforcedFullPackageEvent_reaches_the_server_as_it_came()
        {
            using var harness = new AddinHarness();
            var package = new JObject
            {
                ["sdk_ver"] = "0.1",
                ["device_info"] = new JObject
                {
                    ["d_os"] = "os", ["d_osver"] = "1", ["d_lang"] = "en-US", ["d_geo"] = "us", ["d_brand"] = "brand",
                    ["d_subbrand"] = "sub", ["d_fam"] = "family", ["d_mtm"] = "mtm-1", ["d_id"] = "device-1", ["d_time"] = "then"
                },
                ["user_info"] = new JObject { ["u_uid"] = "user-1" },
                ["app_info"] = new JObject { ["a_key"] = "pkg-key", ["a_ver"] = "2.0", ["a_name"] = "Pkg" },
                ["events"] = new JArray(new JObject { ["e_name"] = "Full", ["e_data"] = new JObject { ["k"] = 1 } })
            };
            // Wraps a whole package as the EData text of an ordinary event payload, which is how
            // LogEnforcedFullPackageEvent receives it.
            string Request(JObject eventData)
            {
                var request = JObject.Parse(EventPayload("Full"));
                request["EData"] = eventData.ToString(Newtonsoft.Json.Formatting.None);
                return request.ToString();
            }

            var lacking = (JObject)package.DeepClone();
            lacking.Remove("app_info");
            // A package without app_info is refused with error code 2. The complete one is
            // accepted with 0.
            Assert.Equal(2, harness.Send("Vantage.Telemetry", "LogEnforcedFullPackageEvent", Request(lacking)).ErrorCode);
            Assert.Equal(0, harness.Send("Vantage.Telemetry", "LogEnforcedFullPackageEvent", Request(package)).ErrorCode);

            var body = harness.Upload();

            // The add-in replaces sdk_ver with its own assembly version and d_time with a new
            // value. All other fields reach the server unchanged.
            Assert.Equal(typeof(AddinEntry).Assembly.GetName().Version.ToString(), (string)body["sdk_ver"]);
            Assert.NotEqual("then", (string)body["device_info"]["d_time"]);
            Assert.Equal("mtm-1", (string)body["device_info"]["d_mtm"]);
            Assert.Equal("user-1", (string)body["user_info"]["u_uid"]);
            Assert.Equal("pkg-key", (string)body["app_info"]["a_key"]);
            Assert.Equal(1, (int)body["events"][0]["e_data"]["k"]);
        }

        [Fact]
        public void LogPrioritizedEvent_is_posted_at_once_and_a_failed_post_by_the_next_upload()
        {
            using var harness = new AddinHarness();
            harness.SetConsent("on");

            Assert.Equal(0, harness.Log("LogPrioritizedEvent", "Urgent").ErrorCode);
            // No ActiveUploading is sent here: the prioritized event is posted on its own within
            // the collector's 15 s wait.
            Assert.Equal(new[] { "Urgent" }, EventNames(harness.Collector.Next()));
            harness.Log("LogEvent", "Later");
            // Only "Later" is uploaded, so the event posted at once is not sent a second time.
            Assert.Equal(new[] { "Later" }, EventNames(harness.Upload()));

            // The collector answers 500 to the next post, the immediate one. "Retried" then comes
            // again in the following upload pass, unlike "Urgent" above.
            harness.Collector.Answers.Enqueue(500);
            Assert.Equal(0, harness.Log("LogPrioritizedEvent", "Retried").ErrorCode);
            Assert.Equal(new[] { "Retried" }, EventNames(harness.Collector.Next()));
            Assert.Equal(new[] { "Retried" }, EventNames(harness.Upload()));
        }

        [Fact]
        public void ActiveUploading_starts_an_upload_pass()
        {
            using var harness = new AddinHarness();
            harness.SetConsent("on");
            harness.Log("LogEvent", "Queued");
            // A plain LogEvent posts nothing by itself within a second.
            Assert.Null(harness.Collector.Next(1000));

            Assert.Equal(0, harness.Send("Vantage.Telemetry", "ActiveUploading").ErrorCode);

            Assert.Equal(new[] { "Queued" }, EventNames(harness.Collector.Next()));
        }

        [Fact]
        public void GetMetricsSettings_reads_the_welcome_choice_and_the_trusted_setup_choice()
        {
            using var harness = new AddinHarness();
            // "False" in the logged-on user's hive makes freMetricsSettings read as Disabled.
            new RegistryHelper().WriteValue($@"HKEY_USERS\{Helper.GetLogonUserId()}\Software\Evritra\VantageService", "EvritraWelcomeMetrics", "False");
            // Each call rewrites userchoices.xml under System32\OOBE\Info in the harness root,
            // then asks for the settings again.
            JObject Settings(string oemData)
            {
                var folder = Directory.CreateDirectory(Path.Combine(harness.Root, "System32", "OOBE", "Info")).FullName;
                File.WriteAllText(Path.Combine(folder, "userchoices.xml"), $"<oobe><oemdata>{oemData}</oemdata></oobe>");
                return JObject.Parse(harness.Send("Vantage.Telemetry", "Get-MetricsSettings").Payload);
            }
            // The label's SHA-256 equals the harness's TelemetryLabelHash, so this checkbox is the
            // trusted setup choice.
            const string trusted = "<checkbox2><label>Share usage data</label><value>false</value></checkbox2>";

            // With a checkbox3 value of "TRUE" present, deviceMetricsSettings reads Enabled even
            // though the trusted checkbox says false.
            var settings = Settings("<checkbox3><value>TRUE</value></checkbox3>" + trusted);
            Assert.Equal("Disabled", (string)settings["freMetricsSettings"]);
            Assert.Equal("Enabled", (string)settings["deviceMetricsSettings"]);
            // The trusted checkbox alone, valued false, reads Disabled. Renaming its label to
            // "Send usage data" breaks the hash match and gives NotSet.
            Assert.Equal("Disabled", (string)Settings(trusted)["deviceMetricsSettings"]);
            Assert.Equal("NotSet", (string)Settings(trusted.Replace("Share", "Send"))["deviceMetricsSettings"]);
        }

        [Fact]
        public void MetricPreferences_setting_is_read_back_for_the_one_app()
        {
            using var harness = new AddinHarness();
            string State(string appId = VantageId)
            {
                var response = harness.Send("MetricPreferences", "Get-AppMetricCollectionSetting", $"{{\"lang\":\"en-US\",\"app\":{{\"id\":\"{appId}\"}}}}");
                // A failed lookup returns its error code as text, so a 404 compares as "404".
                return response.ErrorCode == 0 ? (string)JObject.Parse(response.Payload)["app"]["metricCollectionState"] : response.ErrorCode.ToString();
            }

            Assert.Equal(0, harness.SetConsent("on").ErrorCode);
            Assert.Equal("on", State());
            harness.SetConsent("off");
            Assert.Equal("off", State());
            // Only the app id in userPreference is known: setting or reading any other app id
            // answers 404.
            Assert.Equal(404, harness.SetConsent("on", "com.example.other").ErrorCode);
            Assert.Equal("404", State("com.example.other"));
        }

        [Fact]
        public void DailyTelemetryTransmission_starts_an_upload_pass()
        {
            using var harness = new AddinHarness();
            harness.SetConsent("on");
            harness.Log("LogEvent", "Daily");

            harness.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "OtherTask" });
            // A task with any other name starts no pass.
            Assert.Null(harness.Collector.Next(1000));
            harness.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "DailyTelemetryTransmission" });

            Assert.Equal(new[] { "Daily" }, EventNames(harness.Collector.Next()));
        }

        [Fact]
        public void An_idle_addin_exits_at_the_first_timer_tick()
        {
            using var harness = new AddinHarness();
            var exited = new ManualResetEventSlim();
            // The harness's no-op OnExit is replaced. The event is set only once
            // AddinMetricsUploader is null, meaning the add-in has let go of its uploader before
            // calling Exit.
            AddinEnvironment.OnExit = () =>
            {
                if (harness.Addin.AddinMetricsUploader == null)
                {
                    exited.Set();
                }
            };

            Assert.True(exited.Wait(TimeSpan.FromSeconds(75)));
        }

        [Fact]
        public void An_unknown_contract_or_command_gets_404()
        {
            using var harness = new AddinHarness();

            Assert.Equal(404, harness.Send("Vantage.Unknown", "LogEvent").ErrorCode);
            // Command names compare with case, so "logevent" is unknown.
            Assert.Equal(404, harness.Send("Vantage.Telemetry", "logevent").ErrorCode);
        }
    }
}
