/*
 * Supplies settings and checks shared across the add-in: upload sizing and timing, approved app
 * ids, user ids, and a per-SID consent check applied before non-enforced events are accepted.
 */
using System.Collections.Generic;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Model.Device;
using Evritra.VantageService.Utilities.TelemetryClient;

namespace GenericTelemetryAddin
{
    public interface IAddinContext
    {
        long DataRemainTime { get; }
        int PackageSize { get; }
        int PackagesPerUpload { get; }
        long TransmissionInterval { get; }
        List<int> SkipError { get; }
        string LogonUserId { get; }
        string SystemUserId { get; }
        /// <summary>
        /// The responder looks this up with lower-cased appkey-appname strings.
        /// </summary>
        ISet<string> AppWhiteList { get; }
        IDictionary<string, string> LudpGeoMap { get; }
        void LoadSettings();
        bool IsMetricEnabled(string sid);
        string GetFakeUid(string sid);
        MachineInfo GetMachineInfo(bool refresh = false);
    }
}
