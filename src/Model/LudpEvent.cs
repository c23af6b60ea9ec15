/*
 * Models the upload payload as one device, user and app section shared by a list of events,
 * serialized under short JSON keys such as d_os and e_name. Required.Always makes Newtonsoft.Json
 * reject a missing or null value for those properties, both when reading and when writing. IsValid
 * checks the parts the payload needs in a fixed order, logs a warning for the first part that is
 * missing and returns false; it returns true only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;


namespace GenericTelemetryAddin.Model
{
    internal class LudpEvent : Serialization<LudpEvent>
    {
        [JsonProperty(PropertyName = "sdk_ver", Required = Required.Always)]
        public string SDKVersion { get; set; }

        [JsonProperty(PropertyName = "device_info", Required = Required.Always)]
        public DeviceInfo DInfo { get; set; }

        /// <summary>
        /// user_info is not marked Required, so the serializer accepts a null here, but IsValid
        /// still rejects a null UInfo or a blank UserID.
        /// </summary>
        [JsonProperty(PropertyName = "user_info")]
        public UserInfo UInfo { get; set; }

        [JsonProperty(PropertyName = "app_info", Required = Required.Always)]
        public AppInfo AInfo { get; set; }

        [JsonProperty(PropertyName = "events", Required = Required.Always)]
        public IEnumerable<Event> Events { get; set; }

        /// <summary>
        /// Device fields, AppVersion and per-event fields other than the name are not checked here.
        /// For example, an AInfo with AppID "k" and AppName " " fails because whitespace counts as
        /// empty.
        /// </summary>
        public static bool IsValid(LudpEvent e)
        {
            if (e == null)
            {
                LogUtil.Logger.Warn("LUDP Event: event itself is null");
                return false;
            }

            if (e.DInfo == null)
            {
                LogUtil.Logger.Warn("LUDP Event: Device Info was null");
                return false;
            }

            if (e.AInfo == null || String.IsNullOrWhiteSpace(e.AInfo.AppID) || String.IsNullOrWhiteSpace(e.AInfo.AppName))
            {
                // The null-conditional fallbacks keep the message printable when AInfo itself is
                // null.
                LogUtil.Logger.Warn(String.Format("LUDP Event: App Info was null ({0}) or AppID ({1}) was empty/null or AppName ({2}) was empty/null",
                    e.AInfo == null, e.AInfo?.AppID ?? "<NULL>", e.AInfo?.AppName ?? "<NULL"));
                return false;
            }

            if (e.UInfo == null || String.IsNullOrWhiteSpace(e.UInfo.UserID))
            {
                LogUtil.Logger.Warn("LUDP Event: User Info was null or User ID was null/empty");
                return false;
            }

            // Any() enumerates Events, and the next check enumerates it again, so a lazily built
            // sequence runs twice.
            if (e.Events == null || !e.Events.Any())
            {
                LogUtil.Logger.Warn("LUDP Event: Events were null or there were none");
                return false;
            }

            // Only the event name is mandatory per event; count, priority, time and data may be
            // null.
            if (e.Events.Any(x => String.IsNullOrWhiteSpace(x.EventName)))
            {
                LogUtil.Logger.Warn("LUDP Event: One of the events had a null/empty event name");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Every device field is a required string; d_time holds the transmission date, which is
    /// separate from each event's own e_time.
    /// </summary>
    class DeviceInfo
    {
        [JsonProperty(PropertyName = "d_os", Required = Required.Always)]
        public string OperatingSystem { get; set; }

        [JsonProperty(PropertyName = "d_osver", Required = Required.Always)]
        public string OSVersion { get; set; }

        [JsonProperty(PropertyName = "d_lang", Required = Required.Always)]
        public string Language { get; set; }

        [JsonProperty(PropertyName = "d_geo", Required = Required.Always)]
        public string Geography { get; set; }

        [JsonProperty(PropertyName = "d_brand", Required = Required.Always)]
        public string Brand { get; set; }

        [JsonProperty(PropertyName = "d_subbrand", Required = Required.Always)]
        public string SubBrand { get; set; }

        [JsonProperty(PropertyName = "d_fam", Required = Required.Always)]
        public string Family { get; set; }

        [JsonProperty(PropertyName = "d_mtm", Required = Required.Always)]
        public string MTM { get; set; }

        [JsonProperty(PropertyName = "d_id", Required = Required.Always)]
        public string DeviceID { get; set; }

        [JsonProperty(PropertyName = "d_time", Required = Required.Always)]
        public string TransmissionDate { get; set; }
    }

    /// <summary>
    /// The parameterless constructor leaves UserID null, and IsValid rejects such a payload until
    /// UserID is set.
    /// </summary>
    class UserInfo
    {

        public UserInfo()
        { }

        public UserInfo(String userId)
        {
            UserID = userId;
        }

        [JsonProperty(PropertyName = "u_uid")]
        public string UserID { get; set; }

        [JsonProperty(PropertyName = "u_lid")]
        public string EvritraID { get; set; }
    }

    class AppInfo
    {
        [JsonProperty(PropertyName = "a_key", Required = Required.Always)]
        public string AppID { get; set; }

        [JsonProperty(PropertyName = "a_ver", Required = Required.Always)]
        public string AppVersion { get; set; }

        [JsonProperty(PropertyName = "a_name", Required = Required.Always)]
        public string AppName { get; set; }

        /// <summary>
        /// Channel is optional, unlike the three identity fields above it.
        /// </summary>
        [JsonProperty(PropertyName = "a_channel")]
        public DeliveryChannel Channel { get; set; }
    }

    /// <summary>
    /// Count and Priority are strings, and Data is typed as Object, so any value assigned to it is
    /// written as nested JSON under e_data.
    /// </summary>
    class Event
    {
        [JsonProperty(PropertyName = "e_name", Required = Required.Always)]
        public string EventName { get; set; }

        [JsonProperty(PropertyName = "e_cnt")]
        public string Count { get; set; }

        [JsonProperty(PropertyName = "e_prty")]
        public string Priority { get; set; }

        [JsonProperty(PropertyName = "e_time")]
        public string OccurrenceDate { get; set; }

        [JsonProperty(PropertyName = "e_data")]
        public Object Data { get; set; }
    }
}
