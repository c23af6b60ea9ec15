/*
 * Exposes Thread.Sleep through ICustomTimer; it blocks the calling thread.
 */
using System.Threading;

namespace GenericTelemetryAddin.Utils
{
    internal class CustomTimer : ICustomTimer
    {
        public void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
