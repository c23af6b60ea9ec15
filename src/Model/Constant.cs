/*
 * Holds the add-in's name as one shared constant, which AddinEntry returns from Name.
 */
namespace GenericTelemetryAddin.Model
{
    internal class Constant
    {
        public const string AddinName = "GenericTelemetryAddin";        
    }
}
