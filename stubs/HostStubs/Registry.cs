/*
 * Stand-in for the Windows registry behind the host SDK's registry helper. Values live in one JSON
 * file, $EVRITRA_ROOT/registry.json: an object of key paths, each an object of value names and
 * their text. Key paths and value names compare without case; HKLM, HKCU and HKU are short for the
 * long roots, and HKEY_CURRENT_USER is HKEY_USERS\<the SID of WindowsIdentity.GetCurrent()>. A
 * DWORD is kept as its decimal text, the view flag selects nothing, and a missing key or value
 * reads as null. Every call reads or writes the file, so a read sees what another process wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public enum RegistryValueType
    {
        String,
        DWORD
    }

    public interface IRegistryQuery
    {
        string QueryValue(string key, string name, bool useWow64View = false);

        bool WriteValue(string key, string name, string value);
    }

    public class RegistryHelper : IRegistryQuery
    {
        private static readonly object FileLock = new object();

        private static readonly (string Short, string Long)[] Roots =
        {
            ("HKLM", "HKEY_LOCAL_MACHINE"),
            ("HKU", "HKEY_USERS"),
            ("HKCU", "HKEY_CURRENT_USER")
        };

        private static string RegistryFile => Path.Combine(VantageConfigUtil.ServiceRoot, "registry.json");

        public string QueryValue(string key, string name, bool useWow64View = false)
        {
            lock (FileLock)
            {
                return Load().TryGetValue(Normalize(key), out var values) && values.TryGetValue(name, out var value)
                    ? value
                    : null;
            }
        }

        public Dictionary<string, string> QueryAll(string key)
        {
            lock (FileLock)
            {
                return Load().TryGetValue(Normalize(key), out var values) ? new Dictionary<string, string>(values) : null;
            }
        }

        public bool WriteValue(string key, string name, string value)
        {
            try
            {
                lock (FileLock)
                {
                    var keys = Load();
                    ValuesOf(keys, Normalize(key))[name] = value;
                    Directory.CreateDirectory(VantageConfigUtil.ServiceRoot);
                    File.WriteAllText(RegistryFile, JsonConvert.SerializeObject(keys, Formatting.Indented));
                    return true;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to write registry value " + key + "\\" + name + ": " + e.Message);
                return false;
            }
        }

        public bool WriteValue(string key, string name, string value, bool useWow64View, RegistryValueType valueType)
        {
            // A DWORD comes as its decimal text and is kept so.
            return WriteValue(key, name, value);
        }

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            var keys = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(RegistryFile))
            {
                return keys;
            }

            var stored = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(RegistryFile));
            foreach (var entry in stored ?? keys)
            {
                var values = ValuesOf(keys, Normalize(entry.Key));
                foreach (var value in entry.Value)
                {
                    values[value.Key] = value.Value;
                }
            }

            return keys;
        }

        /// <summary>
        /// The values of one key, added empty when the key is absent.
        /// </summary>
        private static Dictionary<string, string> ValuesOf(Dictionary<string, Dictionary<string, string>> keys, string path)
        {
            if (!keys.TryGetValue(path, out var values))
            {
                keys[path] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return values;
        }

        /// <summary>
        /// Expands a short root and moves HKEY_CURRENT_USER to the current identity's hive.
        /// </summary>
        private static string Normalize(string key)
        {
            var parts = key.Trim('\\').Split('\\').ToList();
            var root = Roots.FirstOrDefault(r => r.Short.Equals(parts[0], StringComparison.OrdinalIgnoreCase)).Long;
            parts[0] = (root ?? parts[0]).ToUpperInvariant();
            if (parts[0] == "HKEY_CURRENT_USER")
            {
                parts[0] = "HKEY_USERS";
                parts.Insert(1, WindowsIdentity.GetCurrent().User.Value);
            }

            return string.Join("\\", parts);
        }
    }
}

namespace Evritra.VantageService.Utilities
{
    public static class Device
    {
        public static RegistryUtil.RegistryHelper Registry { get; } = new RegistryUtil.RegistryHelper();
    }
}
