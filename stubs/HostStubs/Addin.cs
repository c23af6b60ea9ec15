/*
 * Stand-in for the host service SDK's add-in surface: the IAddin calls a host makes, the AddinBase
 * that add-ins derive from, the scheduler's event arguments, and the environment the host gives an
 * add-in (its cloud settings, and Exit, which ends the add-in's process as the service ends an idle
 * add-in; a host that embeds the add-in may set what Exit does instead).
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.Vantage.Addin
{
    public interface IAddin
    {
        string Name { get; }

        Response HandleRequest(Request req, Action<Response> progressCallback);

        void OnSchedulerEvent(ScheduleEventArgs eventArgs);
    }

    public abstract class AddinBase : IAddin
    {
        public abstract string Name { get; }

        public abstract Response HandleRequest(Request req, Action<Response> progressCallback);

        public virtual void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
        }
    }
}

namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class ScheduleEventArgs
    {
        public string TaskName { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.Addin
{
    public static class AddinEnvironment
    {
        public static Dictionary<string, string> CloudSettings { get; set; } = new Dictionary<string, string>();

        public static Action OnExit { get; set; } = () => Environment.Exit(0);

        public static void Exit()
        {
            OnExit();
        }
    }
}
