/*
 * Two delivery channel values: Preload fixed at 0, and NonPreload 1.
 */
namespace GenericTelemetryAddin.Model
{
    internal enum DeliveryChannel
    {
        Preload=0,
        NonPreload
    }
}
