/*
 * Builds the four table brokers that share one telemetry_data.db file, by default in a
 * GenericTelemetryAddin folder under the add-in config root, and keys them by TableType. Lookups,
 * purges and shutdown are fanned out to each broker.
 */
using System.IO;
using System.Collections.Concurrent;
using GenericTelemetryAddin.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;

namespace GenericTelemetryAddin.Utils
{
    public class SqliteDbBroker : ISqliteDbBroker
    {
        private readonly ConcurrentDictionary<TableType, ISqliteTableBroker> _metricsEventTables = new ConcurrentDictionary<TableType, ISqliteTableBroker>();

        public SqliteDbBroker(string dbFolderPath = null)
        {
            string dataFolderPath = string.IsNullOrEmpty(dbFolderPath) ? Path.Combine(VantageConfigUtil.AddinConfigRoot, "GenericTelemetryAddin") :
                    dbFolderPath;
            string dbFileName = "telemetry_data.db";
            _metricsEventTables[TableType.DeprecatedEventTable] = new SqliteDeprecatedTableBroker(dataFolderPath, dbFileName, "tb_telemetry_event");
            _metricsEventTables[TableType.NormalEventTable] = new SqliteTableBroker(dataFolderPath, dbFileName, "tb_telemetry_normal_event", TableType.NormalEventTable);
            _metricsEventTables[TableType.EnforcedEventTable] = new SqliteTableBroker(dataFolderPath, dbFileName, "tb_telemetry_enforced_event", TableType.EnforcedEventTable);
            _metricsEventTables[TableType.EnforcedFullPackageEventTable] = new SqliteTableBroker(dataFolderPath, dbFileName, "tb_telemetry_full_package_event", TableType.EnforcedFullPackageEventTable);
            // The brokers' constructors already attempt setup, which can fail while the folder is
            // missing; Init creates the folder and then gives each broker another setup attempt.
            Init(dataFolderPath);
        }

        /// <summary>
        /// Returns null for a TableType that has no registered broker.
        /// </summary>
        public ISqliteTableBroker GetTableBroker(TableType tableType)
        {
            if (_metricsEventTables.ContainsKey(tableType))
            {
                return _metricsEventTables[tableType];
            }
            return null;
        }

        public void CleanData(long remainSeconds)
        {
            foreach (var item in _metricsEventTables.Values)
            {
                item.CleanData(remainSeconds);
            }
        }

        public void TryQuit()
        {
            foreach (var item in _metricsEventTables.Values)
            {
                item.TryQuit();
            }
        }

        private void Init(string dataFolderPath)
        {
            // When the restricted folder cannot be created, the brokers keep whatever state their
            // constructors reached and get no further setup attempt.
            if (!SystemSecureFolder.CreateFolderWithAdminAccessOnly(dataFolderPath))
            {
                LogUtil.Logger.Error("The db was not setup correctly");
                return;
            }
            LogUtil.Logger.Info("Create the protected data folder");
            foreach (var item in _metricsEventTables.Values)
            {
                item.Init();
            }
        }
    }
}
