using System;
using System.Windows;
using Ellevo.Windows.Controls.Data.Telemetry;
using Newtonsoft.Json;

namespace Storm.Ui
{
    /// <summary>
    /// Telemetry of the release notifications and version switches.
    /// </summary>
    public sealed class UpgradeTelemetryEvent : BaseEvent
    {
        private readonly string _eventId;

        private UpgradeTelemetryEvent(string eventId, object data)
        {
            _eventId = eventId;
            Data = data;
        }

        public override string EventId => _eventId;

        [JsonProperty]
        public object Data { get; }

        public static UpgradeTelemetryEvent UpgradePreferencesChanged(DateTime windowOpenedUtc, UpgradeSettings previous, UpgradeSettings current)
        {
            return new UpgradeTelemetryEvent(nameof(UpgradePreferencesChanged), new
            {
                WindowOpenedUtc = windowOpenedUtc,
                Previous = previous?.NotificationBehaviour.ToString(),
                Current = current?.NotificationBehaviour.ToString()
            });
        }

        public static UpgradeTelemetryEvent VersionSwitchWarning(Version targetVersion, bool targetIsAdmin, DateTime shownUtc, string question, MessageBoxResult answer)
        {
            return new UpgradeTelemetryEvent(nameof(VersionSwitchWarning), new
            {
                TargetVersion = targetVersion?.ToString(),
                TargetIsAdmin = targetIsAdmin,
                ShownUtc = shownUtc,
                Question = question,
                Answer = answer.ToString()
            });
        }
    }
}
