using System;

namespace Ellevo.Presentation.Telemetry
{
    /// <summary>
    /// Decides whether a member is written when a telemetry event is serialized.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class TelemetricAttribute : Attribute
    {
        public TelemetricAttribute(bool activateTracing)
        {
            Serialize = activateTracing;
        }

        public bool Serialize { get; }
    }
}
