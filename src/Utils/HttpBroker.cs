/*
 * Posts a string body to a URL through the system proxy and reports only the status code; no
 * failure reaches the caller as an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.LogUtil;

namespace GenericTelemetryAddin.Utils
{
    public class HttpBroker : IHttpBroker
    {
        public async Task<HttpStatusCode> MakePostRequestAsync(Uri url, string content, CancellationToken cancellationToken)
        {
            // HttpStatusCode.Unused marks local failures, both here and in the catch, so that code
            // is how callers tell them from server replies.
            if (url == null || string.IsNullOrWhiteSpace(url.AbsolutePath))
            {
                LogUtil.Logger.Error("Invalid url(internal error)");
                return HttpStatusCode.Unused;
            }

            try
            {
                using (var handler = new HttpClientHandler())
                {
                    handler.Proxy = WebRequest.GetSystemWebProxy();
                    using (var client = new HttpClient(handler))
                    {
                        // Whitespace-only content is sent with no body. Non-success statuses are
                        // returned, not thrown, and a cancelled request ends in the catch.
                        using (var response = string.IsNullOrWhiteSpace(content)
                            ? await client.PostAsync(url, null, cancellationToken)
                            : await client.PostAsync(url, new StringContent(content), cancellationToken))
                        {
                            return response.StatusCode;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Http request error: " + e.Message);
            }

            return HttpStatusCode.Unused;
        }
    }
}
