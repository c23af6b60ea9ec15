/*
 * Device description read from or written to JSON: a device id plus nested BIOS and operating
 * system sections, each under a short lowercase key.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.Model.Device
{
    public class MachineInfo : Serialization<MachineInfo>
    {
        [JsonProperty("deviceId")]
        public string DeviceId                { get; set; }

        [JsonProperty("bios")]
        public Biosinfo BiosInfo               { get; set; }

        [JsonProperty("os")]
        public OSInfo OSInfo                 { get; set; }
    }    
}
