/*
 * Puts a millisecond sleep behind an interface.
 */
namespace GenericTelemetryAddin.Utils
{
    public interface ICustomTimer
    {
        void Sleep(int milliseconds);
    }
}
