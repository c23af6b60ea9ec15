/*
 * Posts string content to a URL asynchronously and cancellably, returning only the HTTP status
 * code.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GenericTelemetryAddin.Utils
{
    public interface IHttpBroker
    {
        Task<HttpStatusCode> MakePostRequestAsync(Uri url, string content, CancellationToken cancellationToken);
    }
}
