/*
 * Tests of the rules that the jobs rest on: the event checks and their codes, the cloud settings
 * parse, the consent decision, grouping into packages, which answers count as delivered, the
 * geography's endpoint, and the event table's clean-up and failure counts.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Evritra.VantageService.Utilities.DeviceInformation.Device;
using Evritra.VantageService.Utilities.RegistryUtil;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.AddinManifest.Ludp;
using GenericTelemetryAddin.Model.Sql;
using GenericTelemetryAddin.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static GenericTelemetryAddin.Tests.AddinHarness;

namespace GenericTelemetryAddin.Tests
{
    /// <summary>
    /// Each test builds its own state, either an AddinHarness or a fresh root from FreshRoot, and
    /// then drives one rule through the same calls the add-in uses. The LoadedContext helpers feed
    /// raw settings JSON through a stubbed cloud-setting getter, so the parse runs exactly as it
    /// does in production. Tests that use the harness send events to it and read what its Collector
    /// receives, which is why some of them wait for rows or bodies before asserting.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Serializes the JObject so that the string overload below runs the same parse path as a
        /// raw or malformed settings string.
        /// </summary>
        private static AddinContext LoadedContext(JObject settings)
        {
            return LoadedContext(settings.ToString());
        }

        private static AddinContext LoadedContext(string allSettings)
        {
            // The stub returns the whole settings JSON under the AllSettings key. LoadSettings
            // reads that entry, so tests can pass text that is not valid JSON.
            var context = new AddinContext
            {
                GetCloudSetting = () => new Dictionary<string, string> { ["AllSettings"] = allSettings }
            };
            // The properties hold their defaults until LoadSettings runs, so every assertion
            // depends on this call.
            context.LoadSettings();
            return context;
        }

        [Fact]
        public void Events_are_checked_in_order_with_their_codes()
        {
            using var harness = new AddinHarness();
            harness.SetConsent("on");
            // Sends the payload through the harness and keeps only the error code the add-in
            // answers with.
            int Code(string payload) => harness.Send("Vantage.Telemetry", "LogEvent", payload).ErrorCode;
            var oversize = JObject.Parse(EventPayload("Big"));
            // A 20,000,000-character EData pushes the payload past the length limit before any
            // other check can run.
            oversize["EData"] = new string('x', 20000000);

            var response = harness.Send("Vantage.Telemetry", "LogEvent", oversize.ToString());
            Assert.Equal(2, response.ErrorCode);
            Assert.Contains("max length", response.ErrorDesc);
            // Codes 2, 3 and 1 are ordered checks. A missing key still yields 2 for an unlisted
            // app, so the key check runs before the whitelist check. An empty event name of an
            // unlisted app yields 3, so the whitelist check runs before the name check.
            Assert.Equal(2, Code("{not json"));
            Assert.Equal(2, Code(EventPayload("NoKey", appKey: "", appName: "Unlisted")));
            Assert.Equal(3, Code(EventPayload("Unlisted", appName: "Unlisted")));
            Assert.Equal(3, Code(EventPayload("", appName: "Unlisted")));
            Assert.Equal(1, Code(EventPayload("NoVersion", appVersion: "")));
            Assert.Equal(1, Code(EventPayload("")));
            // Key "OTHER-key" with name "other" is accepted, so whitelist matching ignores case;
            // the expected entry is "other-key-other".
            Assert.Equal(0, Code(EventPayload("AnyCase", appKey: "OTHER-key", appName: "other")));

            // The first uploaded package reports the app version as "unknown", where the sends
            // above gave an empty version.
            Assert.Equal("unknown", (string)harness.Upload()["app_info"]["a_ver"]);
        }

        [Fact]
        public void LoadSettings_reads_the_cloud_settings_and_keeps_defaults_for_what_is_missing_or_invalid()
        {
            FreshRoot();
            var settings = NewSettings("http://127.0.0.1:1/a");
            // Durations are read as time spans: "02:00:00" becomes 7200 seconds and "00:00:30"
            // becomes 30000 milliseconds, as asserted below.
            settings["dataRemainTime"] = "02:00:00";
            settings["transmissionInterval"] = "00:00:30";
            // Zero and negative sizes are rejected, so the defaults stay in place.
            settings["packageSize"] = 0;
            settings["packagesPerUpload"] = -1;
            // Of the two "us" entries only the first is kept, and the entry with an empty geo is
            // dropped. The expected map therefore has a single pair.
            settings["ludpSettings"]["geoMap"] = JArray.FromObject(new[]
            {
                new { geo = "us", uri = "http://127.0.0.1:1/first" },
                new { geo = "us", uri = "http://127.0.0.1:1/second" },
                new { geo = "", uri = "http://127.0.0.1:1/none" }
            });

            var context = LoadedContext(settings);

            Assert.Equal(7200, context.DataRemainTime);
            Assert.Equal(30000, context.TransmissionInterval);
            Assert.Equal(AddinContext.DefaultPackageSize, context.PackageSize);
            Assert.Equal(AddinContext.DefaultPackagesPerUpload, context.PackagesPerUpload);
            Assert.Contains("other-key-other", context.AppWhiteList);
            Assert.Equal(new Dictionary<string, string> { ["us"] = "http://127.0.0.1:1/first" }, context.LudpGeoMap);
            Assert.Equal(new List<int> { 400 }, context.SkipError);

            settings["dataRemainTime"] = "soon";
            // A duration string that does not parse, such as "soon", leaves only that field at its
            // default.
            Assert.Equal(AddinContext.DefaultDataRemainTime, LoadedContext(settings).DataRemainTime);
            // A settings string that is not JSON throws nothing. The whitelist stays empty and the
            // numbers keep their defaults.
            var unparsable = LoadedContext("{");
            Assert.Empty(unparsable.AppWhiteList);
            Assert.Equal(AddinContext.DefaultTransmissionInterval, unparsable.TransmissionInterval);
        }

        [Fact]
        public void A_matching_policy_decides_consent_alone_and_the_preference_is_read_in_the_users_hive()
        {
            FreshRoot();
            var context = LoadedContext(NewSettings("http://127.0.0.1:1/"));
            var registry = new RegistryHelper();
            const string sid = "S-1-5-21-7";
            const string policyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Metrics";

            // With no policy value and no user preference, metrics are off.
            Assert.False(context.IsMetricEnabled(sid));
            // The preference is written under HKEY_USERS for one SID, so it enables only that user
            // and not S-1-5-21-8.
            registry.WriteValue($@"HKEY_USERS\{sid}\Software\Evritra\Metrics", VantageId, "1");
            Assert.True(context.IsMetricEnabled(sid));
            Assert.False(context.IsMetricEnabled("S-1-5-21-8"));
            // A policy value of "0" turns metrics off even for the user who opted in, and "1"
            // turns them on for a user with no preference.
            registry.WriteValue(policyKey, "Collect", "0");
            Assert.False(context.IsMetricEnabled(sid));
            registry.WriteValue(policyKey, "Collect", "1");
            Assert.True(context.IsMetricEnabled("S-1-5-21-8"));

            // A value that matches neither EnabledValue nor DisabledValue gives null, so the
            // policy decides nothing.
            registry.WriteValue(policyKey, "Collect", "maybe");
            var policy = new PrivacyOption { Container = policyKey, Item = "Collect", EnabledValue = "1", DisabledValue = "0" };
            Assert.Null(Helper.IsMetricEnabled(registry, policy));
        }

        [Fact]
        public void Events_are_uploaded_in_packages_of_one_app_and_user_at_most_packageSize_long()
        {
            // With packageSize 2, the three Companion events need two packages and the Other event
            // needs its own package, three bodies in all.
            using var harness = new AddinHarness(settings => settings["packageSize"] = 2);
            harness.SetConsent("on");
            foreach (var name in new[] { "One", "Two", "Three" })
            {
                harness.Log("LogEvent", name);
            }
            harness.Send("Vantage.Telemetry", "LogEvent", EventPayload("Four", appKey: "Other-Key", appName: "Other"));
            // Logging is asynchronous, so the test waits until all four rows are stored before it
            // uploads.
            WaitUntil(() => harness.StoredRows("tb_telemetry_normal_event") == 4);

            var bodies = new[] { harness.Upload(), harness.Collector.Next(), harness.Collector.Next() };

            // A fourth body must not arrive within 1000 ms, which confirms there are exactly three
            // packages.
            Assert.Null(harness.Collector.Next(1000));
            // Two writer threads serve a table, so the rows' order need not be the order logged.
            var packages = bodies.Select(b => (string)b["app_info"]["a_name"] + ":" + EventNames(b).Length).OrderBy(p => p);
            Assert.Equal(new[] { "Companion:1", "Companion:2", "Other:1" }, packages);
            Assert.Equal(new[] { "Four", "One", "Three", "Two" }, bodies.SelectMany(EventNames).OrderBy(n => n));
        }

        [Fact]
        public void A_skipError_answer_counts_as_delivered_and_another_failure_is_sent_again()
        {
            using var harness = new AddinHarness();
            harness.SetConsent("on");

            // The collector answers the next post with 400, a code in SkipError, so the event
            // counts as delivered even though the post failed.
            harness.Collector.Answers.Enqueue(400);
            harness.Log("LogEvent", "Skipped");
            Assert.Equal(new[] { "Skipped" }, EventNames(harness.Upload()));
            // A 500 is not in SkipError, so "Failed" stays stored and is posted again.
            harness.Collector.Answers.Enqueue(500);
            harness.Log("LogEvent", "Failed");
            Assert.Equal(new[] { "Failed" }, EventNames(harness.Upload()));

            // The retry carries only "Failed", which shows that "Skipped" was removed after its
            // 400 answer.
            Assert.Equal(new[] { "Failed" }, EventNames(harness.Upload()));
        }

        [Fact]
        public void The_devices_geography_picks_the_endpoint_with_star_as_fallback()
        {
            using var collector = new Collector();
            FreshRoot();
            var records = new List<MetricDataRecord>
            {
                new MetricDataRecord { UserId = "S-1-5-21-7", AppKey = AppKey, AppName = AppName, AppVersion = "1.0", EventName = "Geo", EventData = "{}" }
            };
            bool Send(params (string Geo, string Uri)[] geoMap)
            {
                var settings = NewSettings(collector.Url);
                settings["ludpSettings"]["geoMap"] = JArray.FromObject(geoMap.Select(g => new { geo = g.Geo, uri = g.Uri }));
                return new LudpBroker(LoadedContext(settings), new HttpBroker()).SendAsGroup(records);
            }

            // The exact geo entry wins over "*", so the post reaches the collector and not the
            // dead port-1 address.
            Assert.True(Send((Os.CurrentGeo, collector.Url), ("*", "http://127.0.0.1:1/")));
            Assert.Equal(new[] { "Geo" }, EventNames(collector.Next()));
            // With no matching geo and no "*" entry there is no endpoint: SendAsGroup returns
            // false and nothing is posted.
            Assert.False(Send(("no-such-geo", collector.Url)));
            Assert.Null(collector.Next(500));
        }

        [Fact]
        public void CleanData_keeps_unsent_rows_and_MarkAsFail_counts_up()
        {
            var root = FreshRoot();
            var broker = new SqliteTableBroker(root, "events.db", "tb_events", TableType.NormalEventTable);
            var dataSource = "Data Source=" + root + "\\events.db";
            foreach (var name in new[] { "Sent", "Unsent" })
            {
                broker.AddEventToQueue(new LogEventRequest { SID = "S-1-5-21-7", AppKey = AppKey, AppName = AppName, AppVersion = "1", EventName = name, EventDate = "d", EData = "{}" });
            }
            List<MetricDataRecord> Events() => broker.GetEvents("S-1-5-18", "S-1-5-21-7", 10);
            // Events are queued and written later, so the test polls until both rows are readable;
            // GetEvents may return null before that.
            WaitUntil(() => Events()?.Count == 2);

            // Each MarkAsFail call adds one to FailCount, so two calls give 2.
            broker.MarkAsFail(Events());
            broker.MarkAsFail(Events());
            using (var other = new SQLiteConnection(dataSource))
            {
                // Another connection holds the write lock: the count stays and nothing is thrown.
                other.Open();
                using var transaction = other.BeginTransaction();
                broker.MarkAsFail(Events());
            }
            // The failed third call left the count at 2.
            Assert.All(Events(), e => Assert.Equal(2, e.FailCount));
            broker.MarkAsDeleted(new[] { Events()[0].Id });
            // CleanData(-1) removes the row marked deleted and keeps the unsent row.
            broker.CleanData(-1);

            Assert.Equal(new[] { "Unsent" }, Events().Select(e => e.EventName));
            using var db = new SQLiteConnection(dataSource);
            db.Open();
            // The count from a separate connection shows that the row is gone from the file, not
            // just filtered out by GetEvents.
            Assert.Equal(1L, new SQLiteCommand("select count(*) from tb_events", db).ExecuteScalar());
            broker.TryQuit();
        }
    }
}
