/*
 * Settings response payload that holds a MetricsSettings object for device metrics and one for Fre
 * metrics, with camelCase JSON names and PascalCase XML element names.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.PayloadTypes.Vantage.Telemetry
{
    [XmlRoot(ElementName = "MetricsSettingsGetResponse", Namespace = null)]
    public class MetricsSettingsGetResponse : Serialization<MetricsSettingsGetResponse>
    {
        [JsonProperty("deviceMetricsSettings")]
        [XmlElement(ElementName = "DeviceMetricsSettings")]
        public MetricsSettings DeviceMetricsSettings { get; set; }

        [JsonProperty("freMetricsSettings")]
        [XmlElement(ElementName = "FreMetricsSettings")]
        public MetricsSettings FreMetricsSettings { get; set; }
    }
}
