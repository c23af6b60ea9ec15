/*
 * Groups the telemetry contract name and its command names as compile-time string constants, so
 * every caller matches requests against one shared spelling of each.
 */
namespace GenericTelemetryAddin.Model
{
    public class TelemetryContract
    {
        public const string Contract = "Vantage.Telemetry";
        public const string LogEvent = "LogEvent";
        public const string LogEnforcedEvent = "LogEnforcedEvent";
        public const string LogEnforcedFullPackageEvent = "LogEnforcedFullPackageEvent";
        public const string LogPrioritizedEvent = "LogPrioritizedEvent";
        public const string ActiveUploading = "ActiveUploading";
        public const string GetMetricsSettings = "Get-MetricsSettings";
    }
}
