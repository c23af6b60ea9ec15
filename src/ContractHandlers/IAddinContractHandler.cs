/*
 * The dispatcher binds its Vantage.Telemetry commands to this contract; all but one take the raw
 * payload and an optional progress callback.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using GenericTelemetryAddin.MetricsUploader;

namespace GenericTelemetryAddin.ContractHandlers
{
    public interface IAddinContractHandler
    {
        Response HandleLogEventCmd(string payload, Action<Response> reportProgress);
        Response HandleLogPrioritizedEventCmd(string payload, Action<Response> reportProgress);
        Response HandleLogEnforcedEventCmd(string payload, Action<Response> reportProgress);
        Response HandleLogEnforcedFullPackageEventCmd(string payload, Action<Response> reportProgress);
        /// <summary>
        /// Takes the uploader instead of a payload; the dispatcher supplies it through a lambda.
        /// </summary>
        Response HandleActiveUploadingCmd(IAddinMetricsUploader metricsUploader);
        Response HandleGetMetricsSettingsCmd(string payload, Action<Response> reportProgress);
    }
}
