/*
 * Example host: does the host service's part for the add-in and no more. It puts the cloud
 * settings file given as its one argument into AddinEnvironment.CloudSettings, composes the add-in
 * through MEF, then reads standard input a line at a time: "<contract> <command> [payload]" becomes
 * a request whose response is written as one JSON line, and "schedule <task name>" raises a
 * scheduler event. At the end of its input it ends the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json;

namespace AddinHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AddinHost <cloud settings file>");
                Environment.Exit(2);
            }

            AddinEnvironment.CloudSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(args[0]));

            using (var catalog = new DirectoryCatalog(AppContext.BaseDirectory, "GenericTelemetryAddin.dll"))
            using (var container = new CompositionContainer(catalog))
            {
                IAddin addin = container.GetExportedValue<IAddin>();

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var parts = line.Split(' ', 3);
                    if (parts.Length < 2)
                    {
                        continue;
                    }

                    if (parts[0] == "schedule")
                    {
                        addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = line.Substring("schedule ".Length) });
                        continue;
                    }

                    var request = new Request { Contract = parts[0], Command = parts[1], Payload = parts.Length == 3 ? parts[2] : null };
                    Console.WriteLine(JsonConvert.SerializeObject(addin.HandleRequest(request, null)));
                }
            }

            // The add-in's store writer threads would keep the process alive.
            Environment.Exit(0);
        }
    }
}
