/*
 * Operations on one event table: the enforced and full-package flags that decide validation, plus
 * queueing, failure marking, deletion, batch reads and cleanup.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.Sql;
using Evritra.VantageService.Utilities.LogUtil;

namespace GenericTelemetryAddin.Utils
{
    public interface ISqliteTableBroker
    {
        bool Enforced { get; }
        bool FullPackaged { get; }
        void Init();
        /// <summary>
        /// The prioritized path passes prePost as true along with the immediate send result; other
        /// callers use the defaults.
        /// </summary>
        bool AddEventToQueue(LogEventRequest metricItem, bool prePost = false, bool prePostSuccess = false);
        void MarkAsFail(List<MetricDataRecord> metricItemList);
        void MarkAsDeleted(IEnumerable<long> idArray);
        List<MetricDataRecord> GetEvents(string systemUser, string currentUser, int size = 100);
        void CleanData(long remainSeconds);
        void TryQuit();
    }
}
