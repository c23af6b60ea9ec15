/*
 * Firmware-reported hardware identity of the machine (family, model type, brand, sub-brand and
 * serial number) mapped to camelCase JSON keys and nested inside MachineInfo.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.Model.Device
{
    public class Biosinfo
    {
        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("mtm")]
        public string Mtm { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("subBrand")]
        public string SubBrand { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }
    }
}
