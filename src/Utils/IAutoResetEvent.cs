/*
 * Puts waiting with a millisecond timeout, and signaling, behind an interface.
 */
namespace GenericTelemetryAddin.Utils
{
    public interface IAutoResetEvent
    {
        bool WaitOne(int millisecondsTimeout);
        bool Set();
    }
}
