namespace Ellevo.Presentation
{
    public interface ITelemetryLogger
    {
        void Trace(ITelemetryEvent tevent);
    }
}
