/*
 * Controls the background uploader: start, upload on demand, transmit, and quit.
 */
namespace GenericTelemetryAddin.MetricsUploader
{
    public interface IAddinMetricsUploader
    {
        bool IsUpLoading { get; }
        void Start();
        void ActiveUploading();
        void TryQuit();
        void TriggerTransmit();
    }
}
