/*
 * Holds the add-in's runtime configuration and per-user state for the senders. LoadSettings parses
 * the cloud settings JSON into batch sizes, intervals, the app whitelist, HTTP codes treated as
 * success and the geo-to-endpoint map, and keeps the defaults for anything missing or invalid. The
 * registry values checked by IsMetricEnabled come from those parsed settings, so no privacy option
 * is seen until LoadSettings has succeeded. Device info is cached after the first read. The
 * SID-to-id table is loaded from the registry and written back to it.
 */
using System;
using System.Collections.Generic;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.AddinManifest;
using GenericTelemetryAddin.Model.AddinManifest.Ludp;
using GenericTelemetryAddin.Model.Device;
using GenericTelemetryAddin.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GenericTelemetryAddin
{
    public class AddinContext : IAddinContext
    {
        /// <summary>
        /// Seconds: 24 * 3600 = 86400, one day. LoadSettings stores TimeSpan.TotalSeconds here.
        /// </summary>
        public const long DefaultDataRemainTime = 24 * 3600;
        /// <summary>
        /// Milliseconds, unlike DataRemainTime: 1000 * 3600 = 3,600,000, one hour. LoadSettings
        /// stores TotalMilliseconds here.
        /// </summary>
        public const long DefaultTransmissionInterval = 1000 * 3600;
        public const int DefaultPackageSize = 100;
        public const int DefaultPackagesPerUpload = 5000;

        public const string SettingKey = "AllSettings";
        
        public long DataRemainTime { get; private set; } = DefaultDataRemainTime;

        public int PackageSize { get; private set; } = DefaultPackageSize;

        public int PackagesPerUpload { get; private set; } = DefaultPackagesPerUpload;

        public long TransmissionInterval { get; private set; } = DefaultTransmissionInterval;

        public DateTime LastLogEventTime { get; private set; } = DateTime.Now;
        public List<int> SkipError { get; private set; } = new List<int>();
        public ISet<string> AppWhiteList { get; private set; } = new HashSet<string>();
        public IDictionary<string, string> LudpGeoMap { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Shared across threads, and only GetFakeUid changes it, under a lock on the table itself.
        /// </summary>
        public IDictionary<string, string> UidTable { get; private set; } = Helper.LoadUidTable();

        public Func<Dictionary<string, string>> GetCloudSetting { get; set; } = () => AddinEnvironment.CloudSettings;

        private AddinSettings _addinSettings;
        private MachineInfo _machineInfo;

        public string LogonUserId => Helper.GetLogonUserId();
        public string SystemUserId => Helper.GetCurrentUserId();

        /// <summary>
        /// A policy value equal to the enabled or disabled value decides on its own. Only when the
        /// policy is absent or matches neither is the user preference under the given SID's hive
        /// read. Null or no match there counts as disabled.
        /// </summary>
        public bool IsMetricEnabled(string sid)
        {
            var policyValue = Helper.IsMetricEnabled(new RegistryHelper(), _addinSettings?.LudpSettings?.ADPolicy);
            if (policyValue != null)
            {
                return policyValue.GetValueOrDefault() == true;
            }

            return Helper.IsMetricEnabled(new RegistryHelper(), _addinSettings?.LudpSettings?.UserPreference, sid)
                .GetValueOrDefault() == true;
        }

        /// <summary>
        /// Passing true forces a fresh read. A failed read gives null and leaves the previously
        /// cached value in place.
        /// </summary>
        public MachineInfo GetMachineInfo(bool refresh = false)
        {
            if (refresh || _machineInfo == null)
            {
                var machineInfo = Helper.GetDeviceInfo();
                if (machineInfo != null)
                {
                    _machineInfo = machineInfo;
                }
            }

            return _machineInfo;
        }

        /// <summary>
        /// An existing entry is reused. A new GUID is added under the lock, so two threads cannot
        /// give one SID different ids. The registry write runs after the lock is released, so the
        /// table can hold an id before it is stored.
        /// </summary>
        public string GetFakeUid(string sid)
        {
            string fakeId;
            lock (UidTable)
            {
                if (UidTable.ContainsKey(sid))
                {
                    return UidTable[sid];
                }

                fakeId = Guid.NewGuid().ToString();
                UidTable.Add(sid, fakeId);
            }

            Helper.SaveUserId(new RegistryHelper(), sid, fakeId);
            return fakeId;
        }

        /// <summary>
        /// Every failure returns early and keeps the values already set, which are the defaults on
        /// the first call.
        /// </summary>
        public void LoadSettings()
        {
            var settings = GetCloudSetting();
            if (settings == null || !settings.ContainsKey(SettingKey))
            {
                LogUtil.Logger.Error("addin setting is not available");
                return;
            }

            try
            {
                _addinSettings = AddinSettings.FromJson(settings[SettingKey]);
            }
            catch
            {
                LogUtil.Logger.Error("Wrong addin setting " + settings[SettingKey]);
                return;
            }

            if (_addinSettings == null || _addinSettings.LudpSettings == null)
            {
                LogUtil.Logger.Error("No ludp setting is available");
                return;
            }

            // For example, "02:00:00" gives 7200 here, while the same text below gives 7,200,000
            // ms. Text that does not parse keeps the current value.
            if (TimeSpan.TryParse(_addinSettings.DataRemainTime, out var t))
            {
                DataRemainTime = Convert.ToInt64(t.TotalSeconds);
            }

            if (TimeSpan.TryParse(_addinSettings.TransmissionInterval, out t))
            {
                TransmissionInterval = Convert.ToInt64(t.TotalMilliseconds);
            }

            // Null, zero or negative values fall back to 100 records per package and 5000 packages
            // per upload.
            PackageSize = _addinSettings.PackageSize == null || _addinSettings.PackageSize <= 0 ? DefaultPackageSize : _addinSettings.PackageSize.Value;
            PackagesPerUpload = _addinSettings.PackagesPerUpload == null || _addinSettings.PackagesPerUpload <= 0 ? DefaultPackagesPerUpload : _addinSettings.PackagesPerUpload.Value;
            SkipError = _addinSettings?.LudpSettings?.SkipError ?? new List<int>();
            // The whitelist and geo map only grow: each load adds entries and never removes any.
            UpdateAppWhiteList(_addinSettings?.LudpSettings?.AppWhiteList);
            UpdateGeoMap(_addinSettings.LudpSettings.GeoMap);
            
        }

        private void UpdateGeoMap(GeoMap[] geoMap)
        {
            if (geoMap == null)
            {
                LogUtil.Logger.Warn("No Geo info was set");
                return;
            }

            foreach (var map in geoMap)
            {
                if (map.Valid())
                {
                    // The first Uri seen for a geo is kept, and later duplicates are ignored,
                    // including those from later loads.
                    if (!string.IsNullOrEmpty(map.Geo) && !LudpGeoMap.ContainsKey(map.Geo))
                    {
                        LudpGeoMap.Add(map.Geo, map.Uri);
                    }
                }
                else
                {
                    LogUtil.Logger.Warn("found invalid geo setting: " + map.ToJson());
                }
            }
        }

        private void UpdateAppWhiteList(List<AppKeyInfo> appWhiteList)
        {
            if (appWhiteList == null)
            {
                LogUtil.Logger.Warn("No app white list was set");
                return;
            }

            foreach (var w in appWhiteList)
            {
                // For example, AppKey "ABC" and AppName "Tool" give "abc-tool". A null key or name
                // throws here.
                AppWhiteList.Add(w.AppKey.ToLowerInvariant() + "-" + w.AppName.ToLowerInvariant());
            }
        }
    }
   
}
