/*
 * Privacy and endpoint section of the settings: where the admin policy and the user preference are
 * stored and which values mean enabled or disabled, geography-to-URI mappings, a list of integer
 * codes under skipError, and an allowed-app list. GeoMap and PrivacyOption each offer Valid to
 * confirm their strings are present.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.Model.AddinManifest.Ludp
{
    public class GeoMap : Serialization<GeoMap>
    {
        [JsonProperty(PropertyName = "geo")]
        public String Geo { get; set; }

        [JsonProperty(PropertyName = "uri")]
        public String Uri { get; set; }

        /// <summary>
        /// True only when both Geo and Uri are non-null and non-empty; a whitespace-only value
        /// still passes.
        /// </summary>
        public bool Valid()
        {
            return !string.IsNullOrEmpty(Geo) && !string.IsNullOrEmpty(Uri);
        }
    }

    public class LudpSettings : Serialization<LudpSettings>
    {
        [JsonProperty(PropertyName = "adPolicy")]
        public PrivacyOption ADPolicy { get; set; }


        [JsonProperty(PropertyName = "userPreference")]
        public PrivacyOption UserPreference { get; set; }

        [JsonProperty(PropertyName = "geoMap")]
        public GeoMap[] GeoMap { get; set; }

        [JsonProperty(PropertyName = "skipError")]
        public List<int> SkipError { get; set; }

        [JsonProperty(PropertyName = "appWhiteList")]
        public List<AppKeyInfo> AppWhiteList { get; set; }

    }

    /// <summary>
    /// Required.Always makes deserialization fail when a key is missing, but an empty string still
    /// gets through, and Valid catches that case.
    /// </summary>
    public class PrivacyOption
    {
        [JsonProperty(PropertyName = "container", Required = Required.Always)]
        public String Container { get; set; }

        [JsonProperty(PropertyName = "disabledValue", Required = Required.Always)]
        public String DisabledValue { get; set; }

        [JsonProperty(PropertyName = "enabledValue", Required = Required.Always)]
        public String EnabledValue { get; set; }

        [JsonProperty(PropertyName = "item", Required = Required.Always)]
        public String Item { get; set; }

        public bool Valid()
        {
            if (string.IsNullOrEmpty(Container) || string.IsNullOrEmpty(DisabledValue) || string.IsNullOrEmpty(EnabledValue) || string.IsNullOrEmpty(Item))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Pairs an app key with its name; both keys must be present when reading JSON.
    /// </summary>
    public class AppKeyInfo : Serialization<AppKeyInfo>
    {
        [JsonProperty(PropertyName = "appKey", Required = Required.Always)]
        public string AppKey { get; set; }

        [JsonProperty(PropertyName = "appName", Required = Required.Always)]
        public string AppName { get; set; }
    }
}
