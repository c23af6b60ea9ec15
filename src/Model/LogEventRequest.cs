/*
 * Defines the request that carries one logged event (app identity, event name, event data and
 * date, and two user identifiers), plus a wrapper pairing such a request with two boolean flags.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericTelemetryAddin.Model
{
    public class LogEventRequest : Serialization<LogEventRequest>
    {
        public string AppKey { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public string EventName { get; set; }

        public string EData { get; set; }

        public string EventDate { get; set; }

        public string SID { get; set; }

        public string UserLid { get; set; }

    }

    public class LogEventRequestEx
    {
        public LogEventRequest Request { get; set; }

        public bool PrePost { get; set; }

        public bool PrePostSuccess { get; set; }
    }
}
