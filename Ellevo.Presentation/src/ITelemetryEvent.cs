namespace Ellevo.Presentation
{
    public interface ITelemetryEvent
    {
        bool ShouldLog();

        bool IsUIEvent();

        bool IsStartLoggingEvent();

        string ToJson();
    }
}
