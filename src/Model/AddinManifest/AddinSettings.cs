/*
 * Settings for the add-in as read from JSON: privacy and endpoint rules for uploads, how long data
 * is kept, package size, packages per upload and the transmission interval.
 */
using System;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

using GenericTelemetryAddin.Model.AddinManifest.Ludp;

namespace GenericTelemetryAddin.Model.AddinManifest
{
    public class AddinSettings : Serialization<AddinSettings>
    {
        [JsonProperty(PropertyName = "ludpSettings")]
        public LudpSettings LudpSettings { get; set; }

        [JsonProperty(PropertyName = "dataRemainTime")]
        public String DataRemainTime { get; set; }


        /// <summary>
        /// Nullable, so an absent key stays null rather than becoming zero; the same holds for
        /// PackagesPerUpload.
        /// </summary>
        [JsonProperty(PropertyName = "packageSize")]
        public int? PackageSize { get; set; }


        [JsonProperty(PropertyName = "packagesPerUpload")]
        public int? PackagesPerUpload { get; set; }


        /// <summary>
        /// Kept as a string here, like DataRemainTime, so the JSON value is stored as text.
        /// </summary>
        [JsonProperty(PropertyName = "transmissionInterval")]
        public String TransmissionInterval { get; set; }
    }

}
