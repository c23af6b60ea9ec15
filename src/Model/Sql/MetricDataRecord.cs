/*
 * One stored event row: a numeric Id, user and app identity, the event name, date and data as
 * strings, an integer failure counter, and creation and sent times kept as strings.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.Model.Sql
{
    public class MetricDataRecord : Serialization<MetricDataRecord>
    {
        public long Id { get; set; }
        public string UserId { get; set; }
        public string UserLId { get; set; }
        public string AppKey { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string EventName { get; set; }
        public string EventDate { get; set; }
        public string EventData { get; set; }
        public int FailCount { get; set; }        
        public string CreateTime { get; set; }
        public string SentTime { get; set; }

    }
}
