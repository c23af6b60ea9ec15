/*
 * Stores telemetry events for one table of the shared SQLite file and hands unsent ones back for
 * upload. Callers enqueue events into an in-memory list and signal an AutoResetEvent; a dedicated
 * writer thread swaps the list out and inserts the batch in one transaction. Readers fetch unsent
 * rows, bump fail counts, set sent_time, and purge rows sent long enough ago. All SQL from any
 * instance runs under one static lock on a connection cached by GetReadWriteConnection. Init must
 * succeed (table created) before the writer thread starts, and TryQuit wakes that thread so it can
 * end.
 */
using System;
using System.Collections.Generic;
using GenericTelemetryAddin.Model;
using System.Data.SQLite;
using GenericTelemetryAddin.Model.Sql;
using Evritra.VantageService.Utilities;
using System.Linq;
using System.Threading;

namespace GenericTelemetryAddin.Utils
{
    public class SqliteTableBroker : ISqliteTableBroker
    {
        private readonly TableType _tableType;

        private readonly string _tableName;

        private readonly string _sqlCreateEventTable;

        private readonly string _connectString;

        /// <summary>
        /// Static, so the three SqliteTableBroker tables that live in one file never run SQL at the
        /// same time.
        /// </summary>
        private static readonly object DbOperateLock = new object();

        private bool _setup = false;

        /// <summary>
        /// Read by the writer loop after each wake-up; TryQuit sets it and signals so the loop
        /// ends.
        /// </summary>
        private bool _exit = false;

        private int _retrySetup = 0;

        private SQLiteConnection _readwriteConnection;

        /// <summary>
        /// _requestQueueLock guards _requestQueue, which SwapRequestQueue replaces with a fresh
        /// list; _metricSignal wakes the writer once per Set, however many events arrived.
        /// </summary>
        private readonly object _requestQueueLock = new object();

        private readonly AutoResetEvent _metricSignal = new AutoResetEvent(false);

        private List<LogEventRequestEx> _requestQueue = new List<LogEventRequestEx>();

        public SqliteTableBroker(string dbFolderPath, string dbFileName, string tableName, TableType tableType)
        {
            _tableType = tableType;
            _tableName = tableName;
            _connectString = "Data Source=" + dbFolderPath + "\\" + dbFileName;
            // Uses CREATE TABLE IF NOT EXISTS, so rerunning setup leaves an existing table and its
            // rows alone. create_time defaults to SQLite's UTC now, and a null sent_time is what
            // marks a row as unsent.
            _sqlCreateEventTable = "CREATE TABLE IF NOT EXISTS `" + _tableName + "` (`id` INTEGER PRIMARY KEY AUTOINCREMENT,`user_id`	TEXT NOT NULL,`user_lid`	TEXT DEFAULT NULL,`app_key`	TEXT NOT NULL,`app_name`	TEXT NOT NULL,`app_version`	TEXT NOT NULL,`event_name`	TEXT NOT NULL,`event_date`	TEXT NOT NULL,`event_data`	TEXT NOT NULL,`fail_count`	INTEGER NOT NULL,`create_time`	TEXT DEFAULT (datetime('now')),`sent_time`	TEXT,`extension`	TEXT DEFAULT NULL) ";
            Init();
        }

        /// <summary>
        /// Both enforced table types count as enforced, so a full-package table is always enforced
        /// too.
        /// </summary>
        public bool Enforced
        {
            get
            {
                return _tableType == TableType.EnforcedEventTable || _tableType == TableType.EnforcedFullPackageEventTable;
            }
        }
        public bool FullPackaged
        {
            get
            {
                return _tableType == TableType.EnforcedFullPackageEventTable;
            }
        }
        /// <summary>
        /// Never touches the database; the writer thread persists the event later. prePost and
        /// prePostSuccess decide the row's initial fail_count and sent_time in InsertEvent. Returns
        /// false only when the queue is full.
        /// </summary>
        public bool AddEventToQueue(LogEventRequest metricRequest, bool prePost = false, bool prePostSuccess = false)
        {
            lock (_requestQueueLock)
            {
                // The check is greater than 1000, so 1001 entries fit and the 1002nd call is
                // refused. The signal is still set so the writer drains the backlog.
                if (_requestQueue.Count > 1000)
                {
                    // Avoid too large because too much memory will be occupied
                    // Also big traffic for the system when preference query inserted events
                    _metricSignal.Set();
                    LogUtil.Logger.Error("metric event queue overflow");
                    return false;
                }
                _requestQueue.Add(new LogEventRequestEx
                {
                    Request = metricRequest,
                    PrePost = prePost,
                    PrePostSuccess = prePostSuccess
                });
                _metricSignal.Set();
                return true;
            }
        }

        /// <summary>
        /// Returns up to size unsent rows owned by either user, oldest id first, including
        /// user_lid. It returns an empty list when none match, and null when no connection exists
        /// or the query fails.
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
                // size is formatted into LIMIT directly, while the user ids are bound parameters.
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
                                // A value that fails to parse leaves 0 instead of throwing.
                                long.TryParse(reader["id"].ToString(), out long id);
                                int.TryParse(reader["fail_count"].ToString(), out int failCount);
                                var metricRecord = new MetricDataRecord
                                {
                                    Id = id,
                                    FailCount = failCount,
                                    EventDate = reader["event_date"] as string,
                                    CreateTime = reader["create_time"] as string,
                                    UserId = reader["user_id"] as string,
                                    UserLId = reader["user_lid"] as string,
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

            // Reached only after the query threw and was logged.
            return null;
        }

        /// <summary>
        /// Stores each record's FailCount plus one in one transaction, based on the value read
        /// earlier; a record read with 0 becomes 1. A SQL error is logged and leaves the counts as
        /// they were.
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
        /// Sets sent_time to the current UTC time for the given ids, which hides them from
        /// GetEvents and makes them eligible for CleanData.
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
                // The ids are joined as quoted literals, e.g. 5 and 9 give ('5','9').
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
        /// Deletes rows sent more than remainSeconds ago; rows with a null sent_time give a null
        /// difference and always survive. With remainSeconds 3600, a row sent 3601 seconds ago is
        /// removed.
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
        /// Does not wait for the writer: the loop finishes the batch it woke for, then sees _exit
        /// and ends.
        /// </summary>
        public void TryQuit()
        {
            _exit = true;
            _metricSignal.Set();
        }

        /// <summary>
        /// Every call that passes the retry check reruns SetupTable, replacing the cached
        /// connection, and on success starts another writer thread.
        /// </summary>
        public void Init()
        {
            // Both SetupTable and this method add one per failed attempt, so the count goes 0, 2,
            // …, 20 and allows eleven attempts before it stops at 22.
            if (_retrySetup > 20)
            {
                return;
            }
            if (!SetupTable())
            {
                _retrySetup++;
                return;
            }
            CreatePersistentThread();
        }

        private static int ExecuteSql(string sql, SQLiteConnection dbConnection)
        {
            using (SQLiteCommand startCommand = new SQLiteCommand(sql, dbConnection))
            {
                return startCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the cached connection or, when none is cached once the lock is held, builds one.
        /// A null result is not cached, so later calls retry.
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
        /// Opens the file, ensures the table exists and caches this connection as the shared one.
        /// On any exception the connection is closed, _setup keeps its prior value and the failure
        /// is counted toward the retry limit.
        /// </summary>
        private bool SetupTable()
        {
            var db = new SQLiteConnection(_connectString);
            try
            {
                db.Open();
                LogUtil.Logger.Info("Open sql connection");
                int result = ExecuteSql(_sqlCreateEventTable, db);
                LogUtil.Logger.Info($"Created table result: {result}");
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
        /// Guards the setup check with an instance lock and reruns Init when setup has not
        /// succeeded, returning null if it still fails. Otherwise it opens and returns a new
        /// connection, or null if opening throws.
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

        private void CreatePersistentThread()
        {
            // Captured once, so this thread keeps writing through this connection even if a later
            // setup replaces the cached one.
            var dbConnection = GetReadWriteConnection();
            var pt = new Thread(() =>
            {
                // The body runs before _exit is checked, so the signal from TryQuit still lets any
                // pending events be written before the thread ends.
                do
                {
                    _metricSignal.WaitOne();
                    // Null means the wake-up found nothing queued, for example after TryQuit with
                    // an empty queue.
                    var requests = SwapRequestQueue();
                    if (requests != null)
                    {
                        lock (DbOperateLock)
                        {
                            // One transaction per batch; a failed insert is logged inside
                            // InsertEvent and the rest of the batch still commits. When the
                            // transaction cannot begin or commit, the batch goes back to the front
                            // of the queue and is written at the next wake-up.
                            try
                            {
                                using (SQLiteTransaction trans = dbConnection.BeginTransaction())
                                {
                                    foreach (var item in requests)
                                    {
                                        InsertEvent(item, dbConnection);
                                    }
                                    trans.Commit();
                                }
                            }
                            catch (Exception e)
                            {
                                LogUtil.Logger.Error("failed to save metric events: " + e.Message);
                                lock (_requestQueueLock)
                                {
                                    _requestQueue.InsertRange(0, requests);
                                }
                            }
                        }
                    }
                } while (!_exit);
            })
            { Name = "metrics_persistent_thread-" + _tableName };

            try
            {
                pt.Start();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("start persistent thread " + e.Message);
            }
        }

        /// <summary>
        /// Hands back the filled list and installs an empty one under the queue lock, so producers
        /// keep adding while the batch is written. Returns null when the queue is empty.
        /// </summary>
        private List<LogEventRequestEx> SwapRequestQueue()
        {
            List<LogEventRequestEx> requestToProcess = null;
            lock (_requestQueueLock)
            {
                if (_requestQueue.Count > 0)
                {
                    requestToProcess = _requestQueue;
                    _requestQueue = new List<LogEventRequestEx>();
                }
            }

            return requestToProcess;
        }

        /// <summary>
        /// Inserts one queued event and returns false on a rejected or failing insert after logging
        /// it; the writer loop ignores the result.
        /// </summary>
        private bool InsertEvent(LogEventRequestEx eventRequest, SQLiteConnection dbConnection)
        {
            var evt = eventRequest.Request;
            try
            {
                int failCount = 0;
                // A successful pre-post stores the row as already sent, so it is never fetched and
                // is purged later. A failed pre-post stores fail_count 1 with sent_time NULL so it
                // is retried. Events that were not pre-posted start at 0 and unsent.
                string sentTime = "NULL";
                if (eventRequest.PrePost)
                {
                    if (eventRequest.PrePostSuccess)
                    {
                        sentTime = "datetime('now')";
                    }
                    else
                    {
                        failCount = 1;
                    }
                }
                // sentTime is only ever one of two fixed SQL fragments; every event value goes in
                // as a bound parameter.
                using (SQLiteCommand startCommand = new SQLiteCommand("insert into " + _tableName + " (user_id, user_lid, app_key, app_name, app_version, event_name, event_date, event_data, fail_count, sent_time) values (@user_id, @user_lid, @app_key, @app_name, @app_version, @event_name, @event_date, @event_data, @fail_count, " + sentTime + ");", dbConnection))
                {
                    startCommand.Parameters.AddWithValue("@user_id", evt.SID);
                    startCommand.Parameters.AddWithValue("@user_lid", evt.UserLid);
                    startCommand.Parameters.AddWithValue("@app_key", evt.AppKey);
                    startCommand.Parameters.AddWithValue("@app_name", evt.AppName);
                    startCommand.Parameters.AddWithValue("@app_version", evt.AppVersion);
                    startCommand.Parameters.AddWithValue("@event_name", evt.EventName);
                    startCommand.Parameters.AddWithValue("@event_date", evt.EventDate);
                    startCommand.Parameters.AddWithValue("@event_data", evt.EData);
                    startCommand.Parameters.AddWithValue("@fail_count", failCount);
                    if (startCommand.ExecuteNonQuery() != 1)
                    {
                        LogUtil.Logger.Warn("(AddEvent)failed to save the record");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("error when inserting metric event " + evt.ToIntentedJson() + ", message: " + e.Message);
                return false;
            }

            return true;
        }
    }
}
