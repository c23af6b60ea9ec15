/*
 * Static helpers shared by the add-in. They cover user SID lookup with and without impersonation,
 * device info collection, registry storage of the SID-to-id table and the last transmission date,
 * evaluation of registry-based privacy options, and chunking for records. Registry-backed methods
 * take the registry helper as a parameter, so the caller chooses the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.AddinManifest.Ludp;
using GenericTelemetryAddin.Model.Device;
using GenericTelemetryAddin.Model.Sql;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation.Device;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GenericTelemetryAddin.Utils
{
    public static class Helper
    {
        public const string HomeKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService\VantageTelemetryAddin";
        public const string UserTableKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\VantageService\VantageTelemetryAddin\UserTable";
        public const string LastTransmissionDate = "LastTransmissionDate";

        /// <summary>
        /// Returns the list stored under the key, first storing a new empty one if the key is
        /// absent, so callers can append to the result directly.
        /// </summary>
        public static List<MetricDataRecord> CreateIfNoExist(this Dictionary<string, List<MetricDataRecord>> dic,
            string key)
        {
            if (!dic.ContainsKey(key))
            {
                dic[key] = new List<MetricDataRecord>();
            }

            return dic[key];
        }


        /// <summary>
        /// Reads the SID inside an ImpersonateHelper scope, which is disposed as the return leaves
        /// the block. GetCurrentUserId reads it without that scope.
        /// </summary>
        public static string GetLogonUserId()
        {
            using (new ImpersonateHelper())
            {
                return WindowsIdentity.GetCurrent().User?.ToString();
            }
        }

        public static string GetCurrentUserId()
        {
            return WindowsIdentity.GetCurrent().User?.ToString();
        }

        /// <summary>
        /// Any exception while reading the SMBIOS or OS values is logged and gives null, never a
        /// partly filled object.
        /// </summary>
        public static MachineInfo GetDeviceInfo()
        {
            try
            {
                return new MachineInfo()
                {
                    BiosInfo = new Biosinfo()
                    {
                        Mtm = Smbios.Mtm,
                        Family = Smbios.Family,
                        Brand = Smbios.Brand.ToString().ToLowerInvariant(),
                        SubBrand = Smbios.SubBrand,
                        SerialNumber = Smbios.EvritraSerialNumber
                    },
                    OSInfo = new OSInfo()
                    {
                        Locale = Os.CurrentLocale,
                        Geo = Os.CurrentGeo,
                        Name = Os.OsName,
                        Version = Os.OsFullVersion
                    },
                    DeviceId = Smbios.EvritraDeviceId
                };
            }
            catch
            {
                LogUtil.Logger.Error("Failed to get device info");
            }

            return null;
        }

        public static Dictionary<string, string> LoadUidTable()
        {
            var registryHelper = new RegistryHelper();
            // A missing table gives an empty dictionary, so callers never get null.
            return registryHelper.QueryAll(UserTableKey) ?? new Dictionary<string, string>();
        }

        public static bool SaveUserId(RegistryHelper registryHelper, string sid, string uid)
        {
            return registryHelper?.WriteValue(UserTableKey, sid, uid) == true;
        }

        /// <summary>
        /// Returns true or false only when the stored value equals the option's enabled or disabled
        /// value by ordinal, case-sensitive comparison. It returns null for an unusable option or
        /// helper, or for a value that matches neither.
        /// </summary>
        public static bool? IsMetricEnabled(IRegistryQuery registryHelper, PrivacyOption option, string sid = null)
        {
            if (option == null || registryHelper == null || !option.Valid())
            {
                return null;
            }

            string container = option.Container;
            // With a SID, a current-user container moves to that user's hive. For example,
            // HKEY_CURRENT_USER\Software\X with SID S-1-5-21-1 becomes
            // HKEY_USERS\S-1-5-21-1\Software\X.
            if (option.Container.StartsWith("HKEY_CURRENT_USER") && !string.IsNullOrEmpty(sid))
            {
                container = option.Container.Replace("HKEY_CURRENT_USER", "HKEY_USERS\\" + sid);
            }

            // If the first query gives null, it is repeated with the third argument set to true.
            var value = registryHelper.QueryValue(container, option.Item)
                        ?? registryHelper.QueryValue(container, option.Item, true);
            bool? result = null;
            if (value == option.EnabledValue)
            {
                result = true;
            }
            else if (value == option.DisabledValue)
            {
                result = false;
            }

            return result;
        }

        public static DateTime GetLastTransmissionDate(IRegistryQuery registryHelper)
        {
            if (registryHelper == null)
            {
                throw new Exception("[GetLastTransmissionDate]invalid parameter");
            }

            // A missing or unparsable value makes DateTime.Parse throw. The exception is swallowed
            // and the result is DateTime.MinValue.
            string result = registryHelper.QueryValue(HomeKey, LastTransmissionDate);
            try
            {
                return DateTime.Parse(result);
            }
            catch
            {
            }

            return DateTime.MinValue;
        }

        public static bool SetLastTransmissionDate(IRegistryQuery registryHelper,DateTime transmissionDate)
        {
            if (registryHelper == null)
            {
                LogUtil.Logger.Error("[SetLastTransmissionDate]invalid parameter");
                return false;
            }

            // Written in the current culture's default format, which is the culture DateTime.Parse
            // uses when reading it back.
            return registryHelper.WriteValue(HomeKey, LastTransmissionDate, transmissionDate.ToString());
        }

        /// <summary>
        /// Lazily yields chunks of chunkSize, with 0 or less treated as 1. Five items with
        /// chunkSize 2 give [1,2], [3,4], [5]. Each chunk is a deferred Take over a chain of Skip
        /// calls, not a copy.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> source, int chunkSize)
        {
            if (chunkSize <= 0)
            {
                chunkSize = 1;
            }
            while (source != null && source.Any())
            {
                yield return source.Take(chunkSize);
                source = source.Skip(chunkSize);
            }
        }
    }
}
