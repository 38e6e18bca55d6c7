using System;
using QuadeRex;
using QuadeRex.Reflection;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Extension methods and static around <see cref="TimeDisplay"/>
  /// </summary>
  public static class TimeDisplayBoxes
  {
    /// <summary>
    /// Box a <see cref="TimeDisplay"/> instance. Return an exact reference for any boxed <see cref="TimeDisplay"/>
    /// instance.
    /// </summary>
    public static object Box(this TimeDisplay value)
    {
      switch (value)
      {
        case TimeDisplay.UTC:
          return UTC;
        case TimeDisplay.Local:
          return Local;
        case TimeDisplay.Publisher:
          return Publisher;
        default:
          throw new NotSupportedException($"Unsupported {nameof(TimeDisplay)} value ({value}).");
      }
    }

    #region Embedded Box Cache
    /// <summary>
    /// Cached Box for <see cref="TimeDisplay.UTC"/>
    /// </summary>
    public static object UTC { get; } = TimeDisplay.UTC;

    /// <summary>
    /// Cached Box for <see cref="TimeDisplay.Local"/>
    /// </summary>
    public static object Local { get; } = TimeDisplay.Local;

    /// <summary>
    /// Cached Box for <see cref="TimeDisplay.Publisher"/>
    /// </summary>
    public static object Publisher { get; } = TimeDisplay.Publisher;
    #endregion

  }

}
