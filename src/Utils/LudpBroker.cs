/*
 * Turns stored metric records into Ludp event JSON and posts it to the endpoint chosen by the
 * device's geography. SendAsGroup merges a batch of records into one event, taking user and app
 * fields from the first record. SendFullPackagedEvent forwards a record whose data is already a
 * full event and fills only its missing device fields. Both re-read device info, look up the URI
 * in the context's geo map, post under impersonation and block until the call finishes. A send
 * counts as done on 200 OK or on any status listed in SkipError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Threading;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.Device;
using GenericTelemetryAddin.Model.Sql;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.Utils
{
    public class LudpBroker : ILudpBroker
    {
        /// <summary>
        /// Local date and time followed by the value's own offset, such as +08:00; zzz does not
        /// convert the value to UTC.
        /// </summary>
        private const string LudpDateFormat = "yyyy-MM-ddTHH:mm:sszzz";

        private readonly IHttpBroker _httpBroker;
        private readonly IAddinContext _addinContext;

        public LudpBroker(IAddinContext addinContext, IHttpBroker httpBroker)
        {
            _httpBroker = httpBroker;
            _addinContext = addinContext;
            // The fields are assigned before the check, but the exception stops construction, so
            // no broker exists with a null dependency.
            if (_httpBroker == null || _addinContext == null)
            {
                throw new Exception("[LUDPBroker]Invalid Param in LUDPBroker");
            }
        }
        public bool SendAsGroup(List<MetricDataRecord> metricRecords)
        {
            if (metricRecords == null || metricRecords.Count == 0)
            {
                LogUtil.Logger.Warn("[LUDPBroker] empty data list");
                return false;
            }

            // Passing true forces a fresh device read. If that read fails, the previously cached
            // info is used.
            MachineInfo machineInfo = _addinContext.GetMachineInfo(true);


            if (!GetLudpUri(machineInfo.OSInfo.Geo, out var uri))
            {
                return false;
            }

            string payload;
            try
            {
                payload = MetricRecordsToLudpEvent(metricRecords, machineInfo).ToJson();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("serialize payload fail:" + e.Message);
                return false;
            }

            using (new ImpersonateHelper())
            {
                LogUtil.Logger.Info(string.Format("Start to send metrics: event count: {0}", metricRecords.Count));
                var httpCode = _httpBroker.MakePostRequestAsync(new Uri(uri), payload, CancellationToken.None).Result;
                LogUtil.Logger.Info($"Send metrics complete:{httpCode}");

                // A status listed in SkipError counts as delivered. For example, with SkipError
                // [400] a 400 reply returns true, just as 200 does.
                return httpCode == HttpStatusCode.OK || _addinContext.SkipError.Contains((int)httpCode);
            }
        }
        public bool SendFullPackagedEvent(MetricDataRecord metricRecord)
        {
            if(metricRecord == null)
            {
                LogUtil.Logger.Warn("[LUDPBroker] empty data event");
                return false;
            }

            MachineInfo machineInfo = _addinContext.GetMachineInfo(true);


            if (!GetLudpUri(machineInfo.OSInfo.Geo, out var uri))
            {
                return false;
            }

            string payload;
            try
            {
                // EventData must hold a complete LudpEvent JSON document. Invalid JSON, or JSON
                // that gives null, ends in the catch.
                var eventData = JsonConvert.DeserializeObject<LudpEvent>(metricRecord.EventData);
                SupplyDeviceInfo(eventData, machineInfo);
                payload = eventData.ToJson();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Invalid full package:" + e.Message);
                // Returns true, the same as a successful send, so an unreadable package is
                // reported as handled, not as a failure.
                return true;
            }

            using (new ImpersonateHelper())
            {
                LogUtil.Logger.Info("Start to send metrics: event count: 1");
                var httpCode = _httpBroker.MakePostRequestAsync(new Uri(uri), payload, CancellationToken.None).Result;
                LogUtil.Logger.Info($"Send metrics complete:{httpCode}");

                return httpCode == HttpStatusCode.OK || _addinContext.SkipError.Contains((int)httpCode);
            }
        }
        private static string FormatDate(DateTimeOffset date)
        {
            try
            {
                return date.ToString(LudpDateFormat, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("failed to format datetime info:" + e.Message);
                return DateTimeOffset.Now.ToString(LudpDateFormat, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The implicit conversion uses the local offset for local or unspecified values and zero
        /// for UTC ones. It throws when the adjusted value falls outside the DateTimeOffset range,
        /// as near DateTime.MinValue, and then the current time is used.
        /// </summary>
        private static string FormatDate(DateTime date)
        {
            DateTimeOffset targetDate;
            try
            {
                targetDate = date;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to convert datetime to DateTimeOffSet:" + e.Message);
                targetDate = DateTimeOffset.Now;
            }

            return FormatDate(targetDate);
        }

        /// <summary>
        /// Only null device fields are filled from machineInfo, so values already in the package
        /// win. SDKVersion and TransmissionDate are always overwritten. A package without DInfo
        /// gets only the SDK version.
        /// </summary>
        private void SupplyDeviceInfo(LudpEvent ludpEvent, MachineInfo machineInfo)
        {
            ludpEvent.SDKVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (ludpEvent.DInfo != null)
            {
                ludpEvent.DInfo.OperatingSystem = ludpEvent.DInfo.OperatingSystem ?? machineInfo.OSInfo.Name;
                ludpEvent.DInfo.OSVersion = ludpEvent.DInfo.OSVersion ?? machineInfo.OSInfo.Version;
                ludpEvent.DInfo.Language = ludpEvent.DInfo.Language ?? machineInfo.OSInfo.Locale;
                ludpEvent.DInfo.Geography = ludpEvent.DInfo.Geography ?? machineInfo.OSInfo.Geo;
                ludpEvent.DInfo.Brand = ludpEvent.DInfo.Brand ?? machineInfo.BiosInfo.Brand;
                ludpEvent.DInfo.SubBrand = ludpEvent.DInfo.SubBrand ?? machineInfo.BiosInfo.SubBrand;
                ludpEvent.DInfo.Family = ludpEvent.DInfo.Family ?? machineInfo.BiosInfo.Family;
                ludpEvent.DInfo.MTM = ludpEvent.DInfo.MTM ?? machineInfo.BiosInfo.Mtm;
                ludpEvent.DInfo.DeviceID = ludpEvent.DInfo.DeviceID ?? machineInfo.DeviceId;
                ludpEvent.DInfo.TransmissionDate = FormatDate(DateTimeOffset.Now);
            }
        }

        private LudpEvent MetricRecordsToLudpEvent(List<MetricDataRecord> metricRecords, MachineInfo machineInfo)
        {
            // Only the first record supplies the user and app fields, so a batch is meant to hold
            // one user's events for one app.
            MetricDataRecord firstRecord = metricRecords[0];
            LudpEvent ludpEvent = new LudpEvent() { SDKVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString() };

            //by design,uid comes from sender not device
            ludpEvent.UInfo = new UserInfo() { UserID = _addinContext.GetFakeUid(firstRecord.UserId), EvritraID = firstRecord.UserLId ?? string.Empty };

            ludpEvent.AInfo = new AppInfo() { AppID = firstRecord.AppKey, AppVersion = firstRecord.AppVersion, AppName = firstRecord.AppName, Channel = DeliveryChannel.NonPreload };
            ludpEvent.DInfo = new DeviceInfo() { OperatingSystem = machineInfo.OSInfo.Name, OSVersion = machineInfo.OSInfo.Version, Language = machineInfo.OSInfo.Locale, Geography = machineInfo.OSInfo.Geo, Brand = machineInfo.BiosInfo.Brand, SubBrand = machineInfo.BiosInfo.SubBrand, Family = machineInfo.BiosInfo.Family, MTM = machineInfo.BiosInfo.Mtm, DeviceID = machineInfo.DeviceId, TransmissionDate = FormatDate(DateTimeOffset.Now) };
            var eventList = new List<Event>();
            metricRecords.ForEach(item =>
            {
                // A date without a zone is read as UTC and returned in local time, so the
                // formatted date carries the local offset. An unparsable date becomes the current
                // time.
                if (!DateTime.TryParse(item.EventDate, CultureInfo.InvariantCulture,
                               DateTimeStyles.AssumeUniversal, out DateTime itemDate))
                {
                    itemDate = DateTime.Now;
                }

                object eventData;
                // Non-empty data is parsed so it is embedded as JSON, not as a quoted string. Text
                // that is not JSON is kept as is, and so is empty or null data.
                if (string.IsNullOrEmpty(item.EventData))
                {
                    eventData = item.EventData;
                }
                else
                {
                    try
                    {
                        eventData = JsonConvert.DeserializeObject(item.EventData);
                    }
                    catch
                    {
                        eventData = item.EventData;
                    }
                }

                eventList.Add(new Event()
                {
                    EventName = item.EventName,
                    Count = "1",
                    Priority = "1",
                    OccurrenceDate = FormatDate(itemDate),
                    Data = eventData
                });

            });
            ludpEvent.Events = eventList;
            return ludpEvent;
        }

        /// <summary>
        /// An exact geo match is tried first, then the "*" entry as a catch-all. With neither, uri
        /// is null and the send is skipped.
        /// </summary>
        private bool GetLudpUri(string geo, out string uri)
        {
            var geoMap = _addinContext.LudpGeoMap;
            if (geoMap.ContainsKey(geo))
            {
                uri = geoMap[geo];
            }
            else if (geoMap.ContainsKey("*"))
            {
                uri = geoMap["*"];
            }
            else
            {
                LogUtil.Logger.Warn("[LUDPBroker]url is unavailable");
                uri = null;
                return false;
            }

            return true;
        }
    }
}
