/*
 * Stand-in for the host SDK's firmware and OS read-outs. Smbios reads the firmware's DMI files
 * under /sys/class/dmi/id and the machine id; Os reads the runtime's OS description, version and
 * current culture and region. None is ever null: a missing or unreadable file reads as "".
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Evritra.VantageService.Utilities.DeviceInformation.Device
{
    public static class Smbios
    {
        public static string Mtm => ReadDmi("product_name");

        public static string Family => ReadDmi("product_family");

        public static string Brand => ReadDmi("sys_vendor");

        public static string SubBrand => ReadDmi("product_version");

        public static string EvritraSerialNumber => ReadDmi("product_serial");

        public static string EvritraDeviceId => ReadFile("/etc/machine-id");

        private static string ReadDmi(string name)
        {
            return ReadFile(Path.Combine("/sys/class/dmi/id", name));
        }

        private static string ReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    public static class Os
    {
        public static string OsName => RuntimeInformation.OSDescription;

        public static string OsFullVersion => Environment.OSVersion.Version.ToString();

        public static string CurrentLocale => CultureInfo.CurrentCulture.Name;

        public static string CurrentGeo => RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant();
    }
}
