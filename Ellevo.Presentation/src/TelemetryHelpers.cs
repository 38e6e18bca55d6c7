using System.Windows;

namespace Ellevo.Presentation
{
    /// <summary>
    /// Hands a telemetry logger set on a window down to every element inside it.
    /// </summary>
    public static class TelemetryHelpers
    {
        public static readonly DependencyProperty TelemetryLoggerProperty = DependencyProperty.RegisterAttached(
            "TelemetryLogger", typeof(ITelemetryLogger), typeof(TelemetryHelpers), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetTelemetryLogger(this DependencyObject obj, ITelemetryLogger value) => obj.SetValue(TelemetryLoggerProperty, value);

        public static ITelemetryLogger GetTelemetryLogger(this DependencyObject obj) => (ITelemetryLogger)obj.GetValue(TelemetryLoggerProperty);
    }
}
