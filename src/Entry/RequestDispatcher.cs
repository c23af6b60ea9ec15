/*
 * Routes each incoming request to a handler by looking up its contract name and then its command
 * name in a two-level table built once in the constructor. A lookup miss becomes a 404 result. Any
 * exception a handler throws becomes an error response instead of escaping.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using GenericTelemetryAddin.Entry;
using GenericTelemetryAddin.ContractHandlers;
using GenericTelemetryAddin.MetricsUploader;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Utils;

namespace GenericTelemetryAddin.Entry
{
    public class RequestDispatcher
    {
        /// <summary>
        /// Every handler must match this shape; the progress callback comes from the caller and may
        /// be null.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback=null);
        /// <summary>
        /// Keys use the default string comparer, so contract and command names must match exactly,
        /// including case.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, CommandHandler>> _contractHandlerMap;

        /// <summary>
        /// The ActiveUploading entry is a lambda that drops the payload and callback and calls the
        /// handler with the uploader captured here; the metric-preference entries are static and
        /// need neither dependency.
        /// </summary>
        public RequestDispatcher(IAddinContractHandler contractHandler, IAddinMetricsUploader metricsUploader)
        {
            _contractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    TelemetryContract.Contract, new Dictionary<string, CommandHandler>
                    {
                        { TelemetryContract.LogEvent, contractHandler.HandleLogEventCmd},
                        { TelemetryContract.LogEnforcedEvent, contractHandler.HandleLogEnforcedEventCmd},
                        { TelemetryContract.LogEnforcedFullPackageEvent, contractHandler.HandleLogEnforcedFullPackageEventCmd},
                        { TelemetryContract.LogPrioritizedEvent, contractHandler.HandleLogPrioritizedEventCmd },
                        { TelemetryContract.ActiveUploading, (payload, progressCallback)=> { return contractHandler.HandleActiveUploadingCmd(metricsUploader); } },
                        { TelemetryContract.GetMetricsSettings, contractHandler.HandleGetMetricsSettingsCmd }
                    }
                },
                {
                    "MetricPreferences", new Dictionary<string, CommandHandler>
                    {
                        { "Get-AppMetricCollectionSetting", MetricsPreferenceResponder.GetAppMetricsSetting },
                        { "Set-AppMetricCollectionSettings", MetricsPreferenceResponder.SetAppMetricsSetting },
                    }
                }
            };
        }

        public Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Both levels are checked, so an unknown command under a known contract also gets
                // the 404 below rather than a KeyNotFoundException.
                if (_contractHandlerMap.ContainsKey(req.Contract) && _contractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return _contractHandlerMap[req.Contract][req.Command].Invoke(req.Payload, progressCallback);
                }
                else
                {
                    return new Response
                    {
                        ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.RESULT
                    };
                }
            }
            catch (Exception e)
            {
                // A null request, or a null contract or command name, also lands here, because the
                // lookups throw on them.
                return new Response { ErrorCode = e.HResult, ErrorDesc = e.Message };
            }
        }
    }
}
