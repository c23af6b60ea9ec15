/*
 * Validates incoming usage-event payloads, then either queues them in a SQLite-backed table or
 * sends prioritized ones at once and records them. The three plain log handlers go through
 * SaveDataToDb, which picks a table broker whose Enforced and FullPackaged flags decide which
 * checks Verify runs. The prioritized handler runs Verify with both flags false, sends the event
 * through the ludp broker, and then records it in the normal table along with the send outcome.
 * Verify checks size, JSON parsing, optional full-package shape, required fields, the approved-app
 * list, the user SID and consent, in that order. Every check writes into one shared Response: 0
 * ok, 1 warning, 2 format, 3 not approved, 4 no consent, 5 save failure, 6 no user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.TelemetryClient;
using Newtonsoft.Json;
using GenericTelemetryAddin.MetricsUploader;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.Sql;
using GenericTelemetryAddin.Utils;
using System.Linq;

namespace GenericTelemetryAddin.ContractHandlers
{
    public class TelemetryResponder : IAddinContractHandler
    {
        private readonly IAddinContext _addinContext;
        private readonly ISqliteDbBroker _sqliteBroker;
        private readonly ILudpBroker _ludpBroker;

        /// <summary>
        /// The fields are assigned before the null check, but a missing dependency still throws, so
        /// no instance is ever returned with a null broker.
        /// </summary>
        public TelemetryResponder(IAddinContext addinContext, ISqliteDbBroker sqliteBroker, ILudpBroker ludpBroker)
        {
            _addinContext = addinContext;
            _sqliteBroker = sqliteBroker;
            _ludpBroker = ludpBroker;

            if (addinContext == null || sqliteBroker == null || ludpBroker == null)
            {
                throw new Exception("Invalid dependencies for TelemetryResponder");
            }
        }

        /// <summary>
        /// The three plain log handlers differ only in the table they name; that table broker's
        /// Enforced and FullPackaged flags decide whether consent is checked and whether EData must
        /// be a full package.
        /// </summary>
        public Response HandleLogEventCmd(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Receive normal metric event: " + payload);

            return SaveDataToDb(TableType.NormalEventTable, payload);
        }

        public Response HandleLogEnforcedEventCmd(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Receive enforced metric event: " + payload);

            return SaveDataToDb(TableType.EnforcedEventTable, payload);

        }

        public Response HandleLogEnforcedFullPackageEventCmd(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Receive full package metric event: " + payload);

            return SaveDataToDb(TableType.EnforcedFullPackageEventTable, payload);

        }

        public Response HandleLogPrioritizedEventCmd(string payload, Action<Response> reportProgress)
        {
            Logger.Info("Receive prioritized metric event: " + payload);

            // Both flags are false here, so the user's consent is always checked and EData's
            // package shape never is.
            if (!Verify(payload, false, false, out LogEventRequest logEventRequest, out Response response))
            {
                Logger.Info($"Invalid Payload: {response.ErrorDesc}");
                return response;
            }

            var metricData = ToMetricFormat(logEventRequest);

            // The group send happens before saving, and its outcome is stored with the queued row;
            // a failed send does not change the response.
            var sentSuccess = _ludpBroker.SendAsGroup(new List<MetricDataRecord>() { metricData });

            try
            {
                // Prioritized events always go to the normal table, with prePost set to true and
                // the send result passed as prePostSuccess.
                if (!_sqliteBroker.GetTableBroker(TableType.NormalEventTable).AddEventToQueue(logEventRequest, true, sentSuccess))
                {
                    response.ErrorCode = 5;
                    response.ErrorDesc = "failed to save metrics to database";
                    Logger.Warn("failed to save metrics to database: " + payload);
                }
                else
                {
                    Logger.Info("Push metrics to persistent queue: " + payload);
                }
                // On success the response from Verify is returned unchanged, so a warning code 1
                // about defaulted fields reaches the caller.
                return response;
            }
            catch (Exception e)
            {
                response.ErrorCode = 5;
                response.ErrorDesc = "an error occur when saving metric data";
                Logger.Error("an error occur when saving metric data: " + e.Message);
                return response;
            }
        }

        public Response HandleActiveUploadingCmd(IAddinMetricsUploader metricsUploader)
        {
            // Returns code 0 once ActiveUploading returns; no result from the uploader is checked.
            metricsUploader.ActiveUploading();
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Sent upload command"
            };
        }

        public Response HandleGetMetricsSettingsCmd(string payload, Action<Response> reportProgress)
        {
            // A new broker is created on every call, and its response is returned as is.
            return new MetricsSettingsBroker().GetMetricsSettings();
        }

        private MetricDataRecord ToMetricFormat(LogEventRequest request)
        {
            // FailCount starts at 0. CreateTime is the UTC clock written with invariant digits and
            // marked with Z.
            return new MetricDataRecord
            {
                UserId = request.SID,
                UserLId = request.UserLid,
                AppKey = request.AppKey,
                AppName = request.AppName,
                AppVersion = request.AppVersion,
                EventName = request.EventName,
                EventDate = request.EventDate,
                EventData = request.EData,
                FailCount = 0,
                CreateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            };
        }

        private Response SaveDataToDb(TableType tableType, string payload)
        {
            var tableBroker = _sqliteBroker.GetTableBroker(tableType);

            // Verify receives this table's flags, so the choice of table also decides which checks
            // run.
            if (!Verify(payload, tableBroker.Enforced, tableBroker.FullPackaged, out LogEventRequest logEventRequest, out Response response))
            {
                Logger.Info($"Invalid Payload: {response.ErrorDesc}");
                return response;
            }

            try
            {
                // A false return and an exception both give code 5, with different descriptions;
                // any warning left by Verify is overwritten.
                if (!tableBroker.AddEventToQueue(logEventRequest))
                {
                    response.ErrorCode = 5;
                    response.ErrorDesc = "failed to save metrics to database";
                    Logger.Warn("failed to save metrics to database: " + payload);
                }
                else
                {
                    Logger.Info("Push metrics to persistent queue: " + payload);
                }
                return response;
            }
            catch (Exception e)
            {
                response.ErrorCode = 5;
                response.ErrorDesc = "an error occur when saving metric data";
                Logger.Error("an error occur when saving metric data: " + e.Message);
                return response;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. Each one writes its code into
        /// the same response object, which starts at code 0 and reaches the caller either way.
        /// </summary>
        private bool Verify(string payload, bool enforced, bool fullPackage, out LogEventRequest requestData, out Response response)
        {
            requestData = null;
            response = new Response() { Type = ResponseType.RESULT, ErrorCode = 0 };

            // Size is checked before parsing, so an oversized payload is never deserialized.
            if (ExceedMaxLength(payload, ref response))
            {
                return false;
            }

            // only FullPackage case check package format
            try
            {
                // A parse exception ends in the catch with code 2 and the payload echoed in the
                // description. So does a null result when fullPackage is true, because reading
                // EData then throws.
                requestData = Serialization<LogEventRequest>.FromJson(payload);

                if (fullPackage && !IsFullPackageFormat(requestData.EData, ref response))
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                string err = $"Invalid payload. Payload: {payload}, ErrMsg: {exception.Message}";
                Logger.Error(err);

                response.ErrorDesc = err;
                response.ErrorCode = 2;
                return false;
            }

            // This must come before the approved-list check: it rejects a null or empty AppKey or
            // AppName, and that check calls ToLowerInvariant on both.
            if (!IsValidFormat(requestData, ref response))
            {
                return false;
            }

            if (!IsInWhiteList(requestData, ref response))
            {
                return false;
            }

            // This runs before the consent check because it may fill in the SID, which that check
            // reads.
            if (!IsSidValid(requestData, ref response))
            {
                return false;
            }

            // Enforced tables skip consent; normal and prioritized events are dropped with code 4
            // when IsMetricEnabled returns false for this SID.
            if (!enforced && !_addinContext.IsMetricEnabled(requestData?.SID))
            {
                response.ErrorCode = 4;
                response.ErrorDesc = $"Deny, The package will be ignored due to metrics disabled by AD Policy or user";
                Logger.Warn(response.ErrorDesc);

                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing SID is replaced in the request itself, so the stored event carries the
        /// resolved user; code 6 is set only when that lookup also yields nothing.
        /// </summary>
        private bool IsSidValid(LogEventRequest requestData, ref Response response)
        {
            if (string.IsNullOrEmpty(requestData.SID))
            {
                requestData.SID = GetLogUserId();
            }

            if (string.IsNullOrEmpty(requestData.SID))
            {
                response.ErrorCode = 6;
                response.ErrorDesc = $"Deny, SID is null or empty";
                Logger.Warn(response.ErrorDesc);

                return false;
            }

            return true;
        }


        /// <summary>
        /// The limit is 20,000,000 characters, not bytes: a payload of 20,000,001 characters gets
        /// code 2. A null payload passes, since the lifted comparison is false.
        /// </summary>
        private bool ExceedMaxLength(string requestData, ref Response response)
        {
            if (requestData?.Length > 20000000)
            {
                response.ErrorCode = 2;
                response.ErrorDesc = $"Deny, payload exceeds the max length(20M)";

                return true;
            }

            return false;
        }

        private bool IsInWhiteList(LogEventRequest requestData, ref Response response)
        {
            // The key is both names lower-cased and joined by a hyphen: AppKey "AbC" and AppName
            // "Tool" give "abc-tool". A key not in the list gets code 3.
            var appId = $"{requestData.AppKey.ToLowerInvariant()}-{requestData.AppName.ToLowerInvariant()}";

            if (!_addinContext.AppWhiteList.Contains(appId))
            {
                response.ErrorCode = 3;
                response.ErrorDesc = $"Deny, Invalid App Key or App Name";
                Logger.Warn(response.ErrorDesc + $": {appId}");

                return false;
            }

            return true;
        }

        private bool IsFullPackageFormat(string packageData, ref Response response)
        {
            try
            {
                // EData is parsed again as a second JSON document. A JSON null or any missing
                // section gives code 2, and any exception gives code 2 with a different
                // description.
                var ludpEventFormat = JsonConvert.DeserializeObject<LudpEvent>(packageData);
                if (ludpEventFormat?.AInfo == null || ludpEventFormat.DInfo == null || ludpEventFormat.Events == null || ludpEventFormat.UInfo == null)
                {
                    response.ErrorCode = 2;
                    response.ErrorDesc = $"Deny, The package missing appInfo or deviceInfo or event payload or userInfo";
                    return false;

                }
            }
            catch
            {
                response.ErrorCode = 2;
                response.ErrorDesc = $"Deny, The package can not be deserialized";
                return false;
            }
            return true;
        }

        /// <summary>
        /// A WARNING result sets code 1 but still passes, so a later failing check overwrites that
        /// code.
        /// </summary>
        private bool IsValidFormat(LogEventRequest requestData, ref Response response)
        {
            if (requestData == null)
            {
                response.ErrorCode = 2;
                response.ErrorDesc = $"Error, The package will be ignored due to invalid format";
                Logger.Warn(response.ErrorDesc);

                return false;
            }

            var formatCheckResult = ValidateFormat(requestData);

            if (formatCheckResult == ErrorCode.ERROR)
            {
                response.ErrorCode = 2;
                response.ErrorDesc = $"Error, The package will be ignored due to invalid format";
                Logger.Warn(response.ErrorDesc);

                return false;
            }

            if (formatCheckResult == ErrorCode.WARNING)
            {
                response.ErrorCode = 1;
                response.ErrorDesc = $"Warn, The package miss some information but it will be still upload";
                Logger.Warn(response.ErrorDesc);
            }

            return true;
        }

        /// <summary>
        /// AppKey and AppName are required. A missing AppVersion or EventName is replaced with
        /// "unknown" in the request and only lowers the result to WARNING.
        /// </summary>
        private ErrorCode ValidateFormat(LogEventRequest requestData)
        {
            if (string.IsNullOrEmpty(requestData.AppKey))
            {
                return ErrorCode.ERROR;
            }

            var result = ErrorCode.OK;

            if (string.IsNullOrEmpty(requestData.AppName))
            {
                return ErrorCode.ERROR;
            }

            if (string.IsNullOrEmpty(requestData.AppVersion))
            {
                requestData.AppVersion = "unknown";
                result = ErrorCode.WARNING;
            }

            if (string.IsNullOrEmpty(requestData.EventName))
            {
                requestData.EventName = "unknown";
                result = ErrorCode.WARNING;
            }
            return result;
        }

        /// <summary>
        /// The SID is read while impersonating, and the helper is disposed afterwards. Null comes
        /// back if the identity has no user SID or the lookup throws.
        /// </summary>
        private string GetLogUserId()
        {
            using (ImpersonateHelper impersonateUser = new ImpersonateHelper())
            {
                try
                {
                    return System.Security.Principal.WindowsIdentity.GetCurrent().User?.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Warn("failed to get current user " + ex.Message);
                    return null;
                }
            }
        }
    }

}
