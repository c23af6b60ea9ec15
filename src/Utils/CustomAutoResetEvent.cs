/*
 * Puts an AutoResetEvent behind IAutoResetEvent. Each Set releases at most one waiter and then
 * resets itself, and WaitOne returns false on timeout.
 */
using System.Threading;

namespace GenericTelemetryAddin.Utils
{
    public class CustomAutoResetEvent : IAutoResetEvent
    {
        private readonly AutoResetEvent _autoEvent;

        public CustomAutoResetEvent(bool initialState)
        {
            _autoEvent = new AutoResetEvent(initialState);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            return _autoEvent.WaitOne(millisecondsTimeout);
        }

        public bool Set()
        {
            return _autoEvent.Set();
        }
    }
}
