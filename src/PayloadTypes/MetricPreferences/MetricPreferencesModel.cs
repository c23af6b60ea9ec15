/*
 * JSON payload types for per-app metric preferences. AppIdentifier carries a language plus one
 * Application, AppMetricSettingResponse carries one Application alone, and AppList carries
 * several. Each Application holds localized Description and Confirmation entries as language and
 * text pairs.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.PayloadTypes.MetricPreferences
{
    /*
     * 
     * {"lang":"en-US","app":{"id":"confirmpPayloadt","metricCollectionState":"False","friendlyName":"ConfirmPayload","descriptions":[{"lang":"en-US","text":"ConfirmPayload"}],"confirmations":[{"lang":"en-US","text":"ConfirmPayload"}],"requireAdmin":"false"}}
     * 
     */
    public sealed class AppIdentifier : Serialization<AppIdentifier>
    {
        [JsonProperty("lang")]
        public string Lang { get; set; }
        [JsonProperty("app")]
        public Application App { get; set; }
    }

    public class Application
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Stored as text, not bool, so whatever spelling the payload uses, such as "False" or
        /// "false", is kept as it is; RequireAdmin works the same way.
        /// </summary>
        [JsonProperty("metricCollectionState")]
        public string MetricCollectionState { get; set; }

        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }

        [JsonProperty("descriptions")]
        public Description[] Descriptions { get; set; }

        [JsonProperty("confirmations")]
        public Confirmation[] Confirmations { get; set; }

        [JsonProperty("requireAdmin")]
        public string RequireAdmin { get; set; }
    }

    public class AppList
    {
        [JsonProperty("apps")]
        public Application[] Apps { get; set; }
    }

    public class Description
    {
        [JsonProperty("lang")]
        public string Lang { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class Confirmation
    {
        [JsonProperty("lang")]
        public string Lang { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public sealed class AppMetricSettingResponse : Serialization<AppMetricSettingResponse>
    {
        [JsonProperty("app")]
        public Application App { get; set; }
    }
}
