/*
 * Names the event tables and hands out a broker for each one, plus cleanup of data older than a
 * retention span and a shutdown call.
 */
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.Sql;
using Evritra.VantageService.Utilities.LogUtil;

namespace GenericTelemetryAddin.Utils
{
    public enum TableType
    {
        DeprecatedEventTable=0,
        NormalEventTable=1,
        EnforcedEventTable,
        EnforcedFullPackageEventTable
    }

    public interface ISqliteDbBroker
    {
        ISqliteTableBroker GetTableBroker(TableType tableType);
        void CleanData(long remainSeconds);
        void TryQuit();
    }
}
