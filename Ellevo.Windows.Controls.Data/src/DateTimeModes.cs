using System.Collections.ObjectModel;
using QuadeRex;
using QuadeRex.Reflection;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Global <see cref="TimeDisplay"/> options, including serialization handling.
  /// </summary>
  public static class DateTimeModes
  {
    /// <summary>
    /// The default <see cref="TimeDisplay"/> mode is <see cref="TimeDisplay.Local"/>
    /// </summary>
    public const TimeDisplay DefaultMode = TimeDisplay.Local;

    /// <summary>
    /// Exposes a read-only list of values from which <see cref="TimeDisplay"/>
    /// mode can be chosen.
    /// </summary>
    public static ReadOnlyCollection<NamedValue<TimeDisplay>> Values { get; } = new ReadOnlyCollection<NamedValue<TimeDisplay>>(new[]
    {
      new NamedValue<TimeDisplay>(TimeDisplay.UTC, "UTC", null, "Show times in Coordinated Universal Time (aka GMT)."),
      new NamedValue<TimeDisplay>(TimeDisplay.Local, "Local", null, "Show times in local time zone for this computer."),
      new NamedValue<TimeDisplay>(TimeDisplay.Publisher, "Publisher", null, "Show times in native time zone of data publisher."),
    });

    /// <summary>
    /// Exposes a read-only list of valid display modes
    /// </summary>
    public static ReadOnlyCollection<TimeDisplay> TimeDisplayValues { get; } = new ReadOnlyCollection<TimeDisplay>(new[]
    {
      TimeDisplay.UTC,
      TimeDisplay.Local,
      TimeDisplay.Publisher,
    });
  }
}
