/*
 * Operating system section of MachineInfo, holding name, version, geography and locale as plain
 * strings under lowercase JSON keys.
 */
using System;

using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.Model.Device
{
    public  class OSInfo
    {        
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("geo")]
        public string Geo { get; set; }

        [JsonProperty("locale")]
        public string Locale { get; set; }
    }

}
