/*
 * Metrics settings states, serialized by Newtonsoft.Json as their names rather than as numbers.
 */
using Evritra.VantageService.Utilities.Contract;

namespace GenericTelemetryAddin.PayloadTypes.Vantage.Telemetry
{
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum MetricsSettings
    {
        NotSet,
        Enabled,
        Disabled
    }
}
