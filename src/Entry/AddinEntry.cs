/*
 * Entry point the host composes through MEF. It builds the context, storage, upload and
 * request-handling objects, loads settings and starts the upload thread. Requests and the daily
 * scheduler task refresh a last-active time, and a one-minute timer ends the process after ten
 * idle minutes when no upload pass is running.
 */
using System;
using System.ComponentModel.Composition;
using System.Timers;
using GenericTelemetryAddin.ContractHandlers;
using GenericTelemetryAddin.MetricsUploader;
using GenericTelemetryAddin.Model;
using GenericTelemetryAddin.Utils;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GenericTelemetryAddin.Entry
{
    /// <summary>
    /// Exported as IAddin so MEF can discover and create it through the parameterless constructor.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        private RequestDispatcher _requestDispatcher;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first timer tick already counts as idle unless a
        /// request or scheduler event has arrived by then.
        /// </summary>
        private DateTime _lastActiveTime;
        private readonly Timer _timer = new Timer();

        /// <summary>
        /// The same sqliteDbBroker and ludpBroker instances are shared by the responder and the
        /// uploader, so both work against one store and one sender.
        /// </summary>
        public AddinEntry()
        {
            AddinContext context = new AddinContext();
            SqliteDbBroker sqliteDbBroker = new SqliteDbBroker(null);
            LudpBroker ludpBroker = new LudpBroker(context, new HttpBroker());
            TelemetryResponder handler = new TelemetryResponder(context, sqliteDbBroker, ludpBroker);
            AddinMetricsUploader uploader = new AddinMetricsUploader(context, sqliteDbBroker,
                                                                     ludpBroker,
                                                                     new NetworkStatusMonitor(),
                                                                     new CustomTimer(),
                                                                     new RegistryHelper(),
                                                                     new CustomAutoResetEvent(false));

            Init(handler, uploader, context);
        }

        /// <summary>
        /// Lets callers supply their own handler, uploader and context instead of the concrete ones
        /// built above.
        /// </summary>
        public AddinEntry(IAddinContractHandler addinContractHandler, IAddinMetricsUploader addinMetricsUploader, IAddinContext addinContext)
        {
            Init(addinContractHandler, addinMetricsUploader, addinContext);
        }

        public override string Name => Constant.AddinName;     

        public IAddinContext AddinContext { get; set; }

        public IAddinMetricsUploader AddinMetricsUploader { get; set; }

        public IAddinContractHandler AddinContractHandler { get; set; }

        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // The timestamp is set before dispatching, so a request counts as activity even while
            // it is still being handled.
            _lastActiveTime = DateTime.Now;
            return _requestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            // Only this task name triggers an upload; any other scheduler event is ignored.
            if (eventArgs.TaskName == "DailyTelemetryTransmission")
            {
                _lastActiveTime = DateTime.Now;
                AddinMetricsUploader.TriggerTransmit();
            }
        }

        /// <summary>
        /// Settings are loaded before Start, so the upload thread reads the loaded transmission
        /// interval when it begins.
        /// </summary>
        private void Init(IAddinContractHandler addinContractHandler, IAddinMetricsUploader addinMetricsUploader, IAddinContext addinContext)
        {
            AddinContext = addinContext;
            AddinContractHandler = addinContractHandler;
            AddinMetricsUploader = addinMetricsUploader;

            if (AddinContractHandler == null || addinContext == null)
            {
                throw new Exception("Invalid Param for AddinEntry");
            }

            _requestDispatcher = new RequestDispatcher(AddinContractHandler, AddinMetricsUploader);

            addinContext.LoadSettings();            

            AddinMetricsUploader.Start();
            SetupTimer();
        }

        private void SetupTimer()
        {
            // The timer checks for idleness once every 60000 ms, which is one minute.
            _timer.Interval = 60000;
            _timer.Enabled = true;
            _timer.Elapsed += Timer_Elapsed;
            _timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // For example, with last activity at 10:00 and no pass running, the tick at 10:11
            // quits, while a tick at 10:05 does nothing.
            if (_lastActiveTime.AddMinutes(10) < DateTime.Now && !AddinMetricsUploader.IsUpLoading)
            {
                // Signals the upload thread to leave its loop before the process is told to exit.
                AddinMetricsUploader.TryQuit();
                AddinMetricsUploader = null;
                LogUtil.Logger.Info("Exit as being idle timeout");
                AddinEnvironment.Exit();
            }
        }
    }
}
