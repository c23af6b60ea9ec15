/*
 * Reads and writes one application's metrics-collection consent as a per-user registry value,
 * translating between the registry's "1"/"0" and the payload's "on"/"off". Both methods parse the
 * same request shape and accept only the single app id in VantageId. They touch the registry only
 * inside an impersonation scope.
 */
using GenericTelemetryAddin.PayloadTypes.MetricPreferences;
using GenericTelemetryAddin.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GenericTelemetryAddin.ContractHandlers
{
    static class MetricsPreferenceResponder
    {
        /// <summary>
        /// Serves both as the only accepted app id and as the registry value name under
        /// MetricsRegKey.
        /// </summary>
        private const string VantageId = "com.evritra.companion";
        private const string MetricsRegKey = @"HKCU\Software\Evritra\Metrics";
        private const string OnValue = "1";
        private const string OffValue = "0";
        private const string On = "on";
        private const string Off = "off";

        public static Response GetAppMetricsSetting(string payload, System.Action<Response> progressCallback)
        {
            var request = Serialization<AppIdentifier>.FromJson(payload);

            // Any other id returns 404. A payload that parses to null makes this line throw, and
            // the dispatcher turns that into an error response.
            if (request.App.Id != VantageId)
            {
                return new Response
                {
                    ErrorDesc = $"{request.App.Id} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.RESULT
                };
            }

            using (var impersonateUser = new ImpersonateHelper())
            {
                var value = Device.Registry.QueryValue(MetricsRegKey, VantageId, true);
                // Only the exact string "1" reads as on; a missing value or any other value
                // reports off.
                request.App.MetricCollectionState = value == OnValue ? On:Off;
            }

            return new Response
            {
                Payload = new AppMetricSettingResponse { App = request.App }.ToJson()
            };
        }

        public static Response SetAppMetricsSetting(string payload, System.Action<Response> progressCallback)
        {
            var request = Serialization<AppIdentifier>.FromJson(payload);

            if (request.App.Id != VantageId)
            {
                return new Response
                {
                    ErrorDesc = $"{request.App.Id} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.RESULT
                };
            }
            
            using (var impersonateUser = new ImpersonateHelper())
            {
                // Only an exact, case-sensitive "on" writes "1"; every other state, including
                // null, writes "0" as a DWORD.
                var value = request.App.MetricCollectionState == On ? OnValue : OffValue;
                Device.Registry.WriteValue(MetricsRegKey, VantageId, value, true, RegistryValueType.DWORD);
            }
            // Success returns an empty response with no payload.
            return new Response();
        }
    }
}
