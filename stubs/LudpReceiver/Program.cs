/*
 * Stand-in for the collection server that uploads are posted to. It listens on the URL prefix given
 * as its one argument, writes each POST body as one line to standard output, and answers 200 when
 * the body is a JSON object whose "events" is a non-empty array, 400 otherwise. It runs until it is
 * stopped.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace LudpReceiver
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LudpReceiver <url prefix, e.g. http://127.0.0.1:5080/>");
                Environment.Exit(2);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.Error.WriteLine("listening on " + args[0]);

            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                if (context.Request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = 405;
                    context.Response.Close();
                    continue;
                }

                Console.WriteLine(body.Replace("\r", "").Replace("\n", ""));
                context.Response.StatusCode = HasEvents(body) ? 200 : 400;
                context.Response.Close();
            }
        }

        private static bool HasEvents(string body)
        {
            try
            {
                return JToken.Parse(body) is JObject package && package["events"] is JArray events && events.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
