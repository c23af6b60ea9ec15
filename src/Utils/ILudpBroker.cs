/*
 * Sends metric records in groups, or one full-package event at a time, and reports each call's
 * success as a boolean.
 */
using System.Collections.Generic;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.Sql;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GenericTelemetryAddin.Utils
{
    public interface ILudpBroker
    {
        bool SendAsGroup(List<MetricDataRecord> metricRecords);
        bool SendFullPackagedEvent(MetricDataRecord metricRecord);
    }
}
