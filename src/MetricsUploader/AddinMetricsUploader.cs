/*
 * Runs one background thread that uploads stored events in passes: each pass deletes data older
 * than the retention time, uploads four tables in a fixed order, saves the pass time to the
 * registry, then waits for the interval or a signal. Ordinary tables are grouped by app and user
 * and sent in chunks, while full-package events go one record at a time. Before every send the
 * network and privacy state is checked, and each record is deleted after success or marked failed
 * otherwise. Start begins the loop once, and TryQuit ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using GenericTelemetryAddin.Utils;
using GenericTelemetryAddin.Model.Sql;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GenericTelemetryAddin.MetricsUploader
{
    public class AddinMetricsUploader : IAddinMetricsUploader
    {
        /// <summary>
        /// Floor for the wait between passes, applied with Math.Max: a configured 3000 becomes
        /// 10000, while 60000 stays 60000.
        /// </summary>
        public const int MinTransmissionInterval = 10000;
        /// <summary>
        /// Static, so it is shared by every instance; the null check on _uploadThread inside it
        /// keeps each instance to a single thread.
        /// </summary>
        private static readonly Object StartLock = new Object();

        /// <summary>
        /// One signal serves triggers, ActiveUploading and quitting; each of them only wakes the
        /// waiting loop early.
        /// </summary>
        private readonly IAutoResetEvent _transmissionContinueSignal;

        private readonly IAddinContext _addinContext;
        private readonly ISqliteDbBroker _sqliteDbBroker;
        private readonly ILudpBroker _ludpBroker;
        private readonly ICustomTimer _customTimer;
        private readonly IRegistryQuery _registryBroker;

        private readonly INetworkStatusMonitor _networkStatusMonitor;

        private Thread _uploadThread;
        /// <summary>
        /// Set by TryQuit and checked both at the loop head and right after the wait.
        /// </summary>
        private Boolean _exit;

        /// <summary>
        /// Loaded from the registry at construction and overwritten after every pass, including
        /// passes that uploaded nothing.
        /// </summary>
        private DateTime _lastTransmission;

        public AddinMetricsUploader(IAddinContext addinContext,
                                           ISqliteDbBroker sqliteDbBroker,
                                           ILudpBroker ludpBroker,
                                           INetworkStatusMonitor networkStatusMonitor,
                                           ICustomTimer customTimer,
                                           IRegistryQuery regBroker,
                                          IAutoResetEvent transmissionContinueSignal)
        {
            _addinContext = addinContext;
            _sqliteDbBroker = sqliteDbBroker;
            _ludpBroker = ludpBroker;            
            _networkStatusMonitor = networkStatusMonitor;
            _customTimer = customTimer ?? new CustomTimer();            
            _registryBroker = regBroker ?? new RegistryHelper();

            _lastTransmission = Helper.GetLastTransmissionDate(_registryBroker);
            _transmissionContinueSignal = transmissionContinueSignal ?? new CustomAutoResetEvent(false);
        }


        /// <summary>
        /// True for the whole of a pass; AddinEntry's idle timer does not quit while this is set.
        /// </summary>
        public bool IsUpLoading { get; private set; } = false;

        /// <summary>
        /// A second call returns without creating another thread. The thread is a background
        /// thread, so it does not keep the process alive on its own.
        /// </summary>
        public void Start()
        {
            lock (StartLock)
            {
                if (_uploadThread != null) return;

                _uploadThread = new Thread(TransmitThread)
                {
                    IsBackground = true,
                    Name = "MetricsTransmit"
                };

                _uploadThread.Start();
            }
        }

        /// <summary>
        /// The flag is set before signaling, so the woken loop sees it and returns instead of
        /// starting another pass. A pass already running finishes first.
        /// </summary>
        public void TryQuit()
        {
            _exit = true;
            _transmissionContinueSignal.Set();
        }

        public void TriggerTransmit()
        {            
            _transmissionContinueSignal.Set();
        }

        public void ActiveUploading()
        {
            _transmissionContinueSignal.Set();
        }

        private void TransmitThread()
        {
            LogUtil.Logger.Info("Upload thead start up");

            // Read once when the thread starts, so later changes to the interval do not affect a
            // running loop.
            int transmissionInterval = Math.Max((int)_addinContext.TransmissionInterval, MinTransmissionInterval);

            while (!_exit)
            {
                IsUpLoading = true;

                // Cleaning runs before uploading, so records past the retention time are removed
                // rather than sent.
                _sqliteDbBroker.CleanData(_addinContext.DataRemainTime);                

                ExecuteUpload();
                
                // Runs even when ExecuteUpload returned early for missing device info or a
                // signed-out user, so the stored time still advances.
                TransmissionEnd();

                IsUpLoading = false;
                // Returns on a signal or when the interval elapses; the _exit check that follows
                // stops a quit from starting a new pass.
                _transmissionContinueSignal.WaitOne(transmissionInterval);

                if (_exit)
                    return;
            }
        }

        private void TransmissionEnd()
        {
            _lastTransmission = DateTime.Now;

            Helper.SetLastTransmissionDate(_registryBroker, _lastTransmission);
        }        
        
        /// <summary>
        /// The network must be available in every case; a disabled metric setting is overridden
        /// only by enforced tables. For example, with the network up and metrics disabled, an
        /// enforced table returns true and a normal one returns false.
        /// </summary>
        private Boolean CanTransmit(Boolean enforced, String sid)
        {
            Boolean isEnabled = _addinContext.IsMetricEnabled(sid);
                        
            if (!_networkStatusMonitor.NetworkAvailable || (!isEnabled && !enforced))
            {
                LogUtil.Logger.Info($"Abort metrics transmission, condition is not available or collection disable");
                return false;
            }

            return true;
        }
        
        private void ExecuteUpload()
        {
            // Without machine info the whole pass is skipped and nothing is cleaned up beyond the
            // earlier CleanData.
            if (_addinContext.GetMachineInfo(false) == null)
            {
                LogUtil.Logger.Error($"Abort metrics transmission, can not fetch device info");
                return;
            }

            // Both ids are read once and shared by the four tables, which upload in the order
            // deprecated, normal, enforced, then enforced full-package. Each table's loop stops by
            // itself when CanTransmit fails, and the next table checks again.
            String systemUserId = _addinContext.SystemUserId;
            String logonUserId = _addinContext.LogonUserId;


            // Equal system and logon ids are treated as a signed-out session, and no table is
            // uploaded.
            if (systemUserId == logonUserId)
            {
                LogUtil.Logger.Warn("Detected current logon user is system user, user has signed out");
                return;
            }

            //Deprecated Event
            DoUploadFor(_sqliteDbBroker.GetTableBroker(TableType.DeprecatedEventTable), systemUserId, logonUserId);            

            //NormalEvent
            DoUploadFor(_sqliteDbBroker.GetTableBroker(TableType.NormalEventTable), systemUserId, logonUserId);
           
            //Enforced Event
            DoUploadFor(_sqliteDbBroker.GetTableBroker(TableType.EnforcedEventTable), systemUserId, logonUserId);

            //Enforced Full Package Event 
            DoUploadForFullPackageEvents(_sqliteDbBroker.GetTableBroker(TableType.EnforcedFullPackageEventTable), systemUserId, logonUserId);
        }

        /// <summary>
        /// Fetches this table's events for the two users, passing PackagesPerUpload, groups them by
        /// app and user at PackageSize, and sends the groups. The logon user id is what CanTransmit
        /// receives as the sid.
        /// </summary>
        private void DoUploadFor(ISqliteTableBroker tableBroker, String systemUserId, String logonUserId)
        {
            List<MetricDataRecord> dataList = tableBroker.GetEvents(systemUserId, logonUserId, _addinContext.PackagesPerUpload);

            if (dataList == null || dataList.Count == 0)
            {
                LogUtil.Logger.Info($"Abort metrics transmission, no metric data is available");
                return;
            }

            LogUtil.Logger.Info($"Prepare to transmit metrics, item count:{dataList.Count}");

            List<List<MetricDataRecord>> group = GroupData(dataList, _addinContext.PackageSize);

            LogUtil.Logger.Info($"Grouping data complete: group count: {group.Count}");

            TransmitByGroup(tableBroker, group, logonUserId);
        }

        /// <summary>
        /// Same fetch as DoUploadFor but with no grouping: each record is sent on its own.
        /// </summary>
        private void DoUploadForFullPackageEvents(ISqliteTableBroker tableBroker, String systemUserId, String logonUserId)
        {
            List<MetricDataRecord> dataList = tableBroker.GetEvents(systemUserId, logonUserId, _addinContext.PackagesPerUpload);

            if (dataList == null || dataList.Count == 0)
            {
                LogUtil.Logger.Info($"Abort metrics transmission, no metric data is available");
                return;
            }

            LogUtil.Logger.Info($"Prepare to transmit metrics, item count:{dataList.Count}");

            TransmitFullPackagedEvents(tableBroker, dataList, logonUserId);
        }

        /// <summary>
        /// Buckets records by a key built from five fields, then hands each bucket to Helper.Split
        /// with size and turns every resulting piece into one group.
        /// </summary>
        private List<List<MetricDataRecord>> GroupData(List<MetricDataRecord> recordList, Int32 size)
        {
            Dictionary<String, List<MetricDataRecord>> groupDic = new Dictionary<string, List<MetricDataRecord>>();

            recordList.ForEach((item) =>
            {
                // Because the key combines app key, name, version and both user ids, every group
                // shares one app identity and one pair of user ids.
                var key = item.AppKey + item.AppName + item.AppVersion + item.UserId + item.UserLId;

                Helper.CreateIfNoExist(groupDic, key).Add(item);
            });

            List<List<MetricDataRecord>> groupList = new List<List<MetricDataRecord>>();

            groupDic.Values.ToList().ForEach((listItem) =>
            {
                var subGroupList = Helper.Split(listItem, size).Select((subGroup) =>
                {
                    return subGroup.ToList();
                });
                
                groupList.AddRange(subGroupList);                
            });

            return groupList;
        }

        /// <summary>
        /// CanTransmit is checked before each group, so losing the network or disabling metrics
        /// partway through stops the remaining groups; they stay unmarked in the table for a later
        /// pass.
        /// </summary>
        private void TransmitByGroup(ISqliteTableBroker tableBroker, List<List<MetricDataRecord>> groupData, String sid)
        {
            foreach (var group in groupData)
            {
                if (!CanTransmit(tableBroker.Enforced, sid))
                {
                    LogUtil.Logger.Info("Abort metrics group transmission: CanTransmit was false");
                    return;
                }

                // Select is lazy, so the ids are read only when MarkAsDeleted consumes them after
                // a successful send.
                var ids = group.Select((item) =>
                {
                    return item.Id;
                });

                Boolean result = _ludpBroker.SendAsGroup(group);

                if (result)
                {
                    tableBroker.MarkAsDeleted(ids);
                }
                else
                {
                    tableBroker.MarkAsFail(group);
                }

                // The pause also follows the last group, adding 200 to every table that sent
                // anything.
                _customTimer.Sleep(200);
            }
        }

        /// <summary>
        /// Each record is sent, then deleted or marked failed, by itself.
        /// </summary>
        private void TransmitFullPackagedEvents(ISqliteTableBroker tableBroker, List<MetricDataRecord> records, String sid)
        {            
                foreach (var record in records)
                {
                    if (!CanTransmit(tableBroker.Enforced, sid))
                    {
                        LogUtil.Logger.Info("Abort metrics group transmission: CanTransmit was false");
                        return;
                    }

                    Boolean result = _ludpBroker.SendFullPackagedEvent(record);

                    if (result)
                    {
                        tableBroker.MarkAsDeleted(new Int64[] { record.Id });
                    }
                    else
                    {
                        tableBroker.MarkAsFail(new List<MetricDataRecord>() { record });
                    }

                    _customTimer.Sleep(200);
                }           
        }
    }
}
