/*
 * Serves the old telemetry table in the shared SQLite file through the same broker interface as
 * the other tables, but only for reading, failure counting, marking as sent and purging. Adding
 * events is refused, and setup only opens a connection without creating the table. Every database
 * call first gets the cached connection, building it through CreateConnection and Init if needed,
 * then runs its SQL under a class-wide lock. Failures are logged and turned into null or no-op
 * results rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.Sql;
using Evritra.VantageService.Utilities;

namespace GenericTelemetryAddin.Utils
{
    public class SqliteDeprecatedTableBroker : ISqliteTableBroker
    {
        private readonly string _tableName;

        private readonly string _connectString;

        /// <summary>
        /// Static, so every instance of this class serializes its SQL on one lock; this broker and
        /// SqliteTableBroker each have their own lock.
        /// </summary>
        private static readonly object DbOperateLock = new object();

        /// <summary>
        /// Becomes true only after SetupTable opens a connection, and nothing resets it;
        /// CreateConnection refuses to open a connection while it is false.
        /// </summary>
        private bool _setup;

        /// <summary>
        /// Each failed setup raises this twice (once in SetupTable, once in Init), so after the
        /// first failure it is 2 and Init never tries again.
        /// </summary>
        private int _retrySetup = 0;

        /// <summary>
        /// Shared by all operations; it is set by SetupTable on success, or lazily by
        /// GetReadWriteConnection, and stays null while opening keeps failing.
        /// </summary>
        private SQLiteConnection _readwriteConnection;

        public SqliteDeprecatedTableBroker(string dbFolderPath, string dbFileName, string tableName)
        {
            _tableName = tableName;
            _connectString = "Data Source=" + dbFolderPath + "\\" + dbFileName;
            Init();
        }

        /// <summary>
        /// Both flags are fixed to false, so this table never counts as enforced or full-package.
        /// </summary>
        public bool Enforced
        {
            get
            {
                return false;
            }
        }
        public bool FullPackaged
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Always rejects with false and logs an error; rows only ever come from data already in
        /// the file.
        /// </summary>
        public bool AddEventToQueue(LogEventRequest metricRequest, bool prePost = false, bool prePostSuccess = false)
        {
            LogUtil.Logger.Error("should not log metrics to deprecated event queue");
            return false;
        }

        /// <summary>
        /// Returns up to size unsent rows (sent_time null) owned by either user, oldest id first.
        /// It returns an empty list when none match, and null when no connection exists or the
        /// query fails.
        /// </summary>
        public List<MetricDataRecord> GetEvents(string systemUser, string logonUser, int size = 100)
        {
            var db = GetReadWriteConnection();
            if (db == null)
            {
                LogUtil.Logger.Warn("(Fail to open connection when fetching metric data");
                return null;
            }

            lock (DbOperateLock)
            {
                // size is formatted straight into LIMIT, while the two user ids go in as bound
                // parameters.
                using (SQLiteCommand startCommand = new SQLiteCommand($"select * from {_tableName} where (user_id = @system_user or user_id = @current_user) and sent_time is null order by id asc LIMIT {size}", db))
                {
                    List<MetricDataRecord> result = new List<MetricDataRecord>();
                    startCommand.Parameters.AddWithValue("@system_user", systemUser);
                    startCommand.Parameters.AddWithValue("@current_user", logonUser);
                    try
                    {
                        using (SQLiteDataReader reader = startCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A value that fails to parse leaves 0, so a bad id or fail_count
                                // reads as 0 rather than throwing.
                                long.TryParse(reader["id"].ToString(), out long id);
                                int.TryParse(reader["fail_count"].ToString(), out int failCount);
                                var metricRecord = new MetricDataRecord
                                {
                                    Id = id,
                                    FailCount = failCount,
                                    EventDate = reader["event_date"] as string,
                                    CreateTime = reader["create_time"] as string,
                                    UserId = reader["user_id"] as string,
                                    AppKey = reader["app_key"] as string,
                                    AppName = reader["app_name"] as string,
                                    AppVersion = reader["app_version"] as string,
                                    EventName = reader["event_name"] as string,
                                    EventData = reader["event_data"] as string,
                                };
                                result.Add(metricRecord);
                            }
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Warn("Load telemetry from db failed: " + e.Message);
                    }
                }
            }

            // Reached only when the query threw; the catch has already logged it.
            return null;
        }

        /// <summary>
        /// Writes each record's in-memory FailCount plus one inside a single transaction. For
        /// example, a record read with FailCount 2 is stored as 3. A SQL error is logged and leaves
        /// the counts as they were.
        /// </summary>
        public void MarkAsFail(List<MetricDataRecord> metricItemList)
        {
            var db = GetReadWriteConnection();
            if (db == null)
            {
                LogUtil.Logger.Warn("Fail to open connection when changing metric status");
                return;
            }

            lock (DbOperateLock)
            {
                try
                {
                    using (SQLiteTransaction trans = db.BeginTransaction())
                    {
                        foreach (var item in metricItemList)
                        {
                            using (SQLiteCommand startCommand = new SQLiteCommand("update " + _tableName + " set fail_count = @fail_count where id = @id", db))
                            {
                                startCommand.Parameters.AddWithValue("@id", item.Id);
                                startCommand.Parameters.AddWithValue("@fail_count", item.FailCount + 1);
                                var rows = startCommand.ExecuteNonQuery();
                                LogUtil.Logger.Warn($"Marking transmission failure for items: {rows}");
                            }
                        }
                        trans.Commit();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("Failed to mark metrics as failed " + e.Message);
                }
            }
        }

        /// <summary>
        /// Sets sent_time to the current UTC time for the given ids, so GetEvents skips them and
        /// CleanData can later purge them.
        /// </summary>
        public void MarkAsDeleted(IEnumerable<long> idArray)
        {
            var db = GetReadWriteConnection();
            if (db == null)
            {
                LogUtil.Logger.Warn("Fail to open connection when changing metric status");
                return;
            }
            lock (DbOperateLock)
            {
                // Each id becomes a quoted literal, so ids 3 and 7 give ('3','7').
                String idsString = "('" + String.Join("','", idArray.ToArray()) + "')";
                using (SQLiteCommand startCommand = new SQLiteCommand("update " + _tableName + " set sent_time = datetime('now') where id in " + idsString, db))
                {
                    try
                    {
                        var count = startCommand.ExecuteNonQuery();
                        LogUtil.Logger.Info($"mark item to be deleted: count{count}");
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Warn("Failed to delete metrics " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes rows whose sent_time is more than remainSeconds old. Unsent rows have a null
        /// sent_time, so the difference is null and they are never deleted here. With remainSeconds
        /// 86400, a row sent 86401 seconds ago is removed and one sent 86399 seconds ago stays.
        /// </summary>
        public void CleanData(long remainSeconds)
        {
            LogUtil.Logger.Info("start to clean expired data");
            var db = GetReadWriteConnection();
            if (db == null)
            {
                LogUtil.Logger.Warn("Fail to open connection when changing metric status");
                return;
            }
            lock (DbOperateLock)
            {
                using (SQLiteCommand startCommand = new SQLiteCommand($"delete from {_tableName} where strftime('%s','now') - strftime('%s', sent_time) > {remainSeconds}", db))
                {
                    try
                    {
                        var count = startCommand.ExecuteNonQuery();
                        LogUtil.Logger.Info($"cleaning expired item count: {count}");
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Warn("Failed to delete metrics " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing, because this broker runs no background thread.
        /// </summary>
        public void TryQuit()
        {
        }

        /// <summary>
        /// Tries setup only while _retrySetup is 0, so at most one attempt is made, normally from
        /// the constructor.
        /// </summary>
        public void Init()
        {
            if (_retrySetup > 0)
            {
                return;
            }
            if (!SetupTable())
            {
                _retrySetup++;
            }
        }

        private static int ExecuteSql(string sql, SQLiteConnection dbConnection)
        {
            using (SQLiteCommand startCommand = new SQLiteCommand(sql, dbConnection))
            {
                return startCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the cached connection if there is one. Otherwise it builds one under the lock,
        /// unless another call cached one first; a null result leaves the field null, so the next
        /// call tries again.
        /// </summary>
        private SQLiteConnection GetReadWriteConnection()
        {
            if (_readwriteConnection != null)
            {
                return _readwriteConnection;
            }
            lock (DbOperateLock)
            {
                if (_readwriteConnection == null)
                {
                    _readwriteConnection = CreateConnection();
                }
                return _readwriteConnection;
            }
        }


        /// <summary>
        /// Only opens the file and caches the connection; no CREATE TABLE is run, so the queries
        /// depend on the table already existing and otherwise fail into their log paths.
        /// </summary>
        private bool SetupTable()
        {
            var db = new SQLiteConnection(_connectString);
            try
            {
                db.Open();
                _setup = true;
                _readwriteConnection = db;
            }
            catch (Exception exc)
            {
                _retrySetup++;
                db.Dispose();
                LogUtil.Logger.Warn("failed to create data table: " + exc.Message);
            }
            return _setup;
        }

        /// <summary>
        /// Uses a second lock on the instance around the setup check. When setup has not succeeded
        /// it reruns Init, and returns null if that still fails. Once set up, it opens a fresh
        /// connection and returns it, or null if opening throws.
        /// </summary>
        private SQLiteConnection CreateConnection()
        {
            lock (this)
            {
                if (!_setup)
                {
                    Init();
                    if (!_setup)
                    {
                        return null;
                    }
                }
            }

            var db = new SQLiteConnection(_connectString);
            try
            {
                db.Open();
                LogUtil.Logger.Info("Open sql connection");
                return db;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("create connection failed:$" + e.Message);
            }

            return null;
        }
    }
}
