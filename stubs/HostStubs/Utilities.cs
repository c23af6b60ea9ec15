/*
 * Stand-in for the host service SDK's small utilities: the logger (one timestamped line a message
 * on standard error), JSON serialization through Newtonsoft.Json, the telemetry client's result
 * codes, the service's data folder and the owner-only folder helper.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.LogUtil
{
    public static class Logger
    {
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public class Serialization<T>
    {
        public static T FromJson(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToIntentedJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}

namespace Evritra.VantageService.Utilities.TelemetryClient
{
    public enum ErrorCode
    {
        OK,
        WARNING,
        ERROR
    }
}

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// EVRITRA_ROOT is the stand-ins' one setting: the folder that stands in for the machine's
    /// service data; unset, it is Evritra under the local application data folder.
    /// </summary>
    public static class VantageConfigUtil
    {
        internal static string ServiceRoot
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("EVRITRA_ROOT");
                return string.IsNullOrEmpty(root)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra")
                    : root;
            }
        }

        /// <summary>
        /// Created when missing, as the service's own data folder always exists.
        /// </summary>
        public static string AddinConfigRoot
        {
            get
            {
                return Directory.CreateDirectory(Path.Combine(ServiceRoot, "AddinData")).FullName;
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class SystemSecureFolder
    {
        public static bool CreateFolderWithAdminAccessOnly(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to create secure folder " + path + ": " + e.Message);
                return false;
            }
        }
    }
}
