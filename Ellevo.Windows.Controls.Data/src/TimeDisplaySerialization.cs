using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Manages XML serialization for user settings.
  /// </summary>
  public static class TimeDisplaySerialization
  {
    /// <summary>
    /// Tag for serialization of <see cref="TimeDisplay"/> state.
    /// </summary>
    public const string Tag = nameof(TimeDisplay);

    /// <summary>
    /// Serialization helper
    /// </summary>
    public static XElement Serialize(this TimeDisplay timeDisplay)
    {
      if (timeDisplay == TimeDisplay.Local)
      {
        // Local time is the default, no need to serialize this.
        return null;
      }
      return new XElement(Tag).AddAttribute("value", timeDisplay);
    }

    /// <summary>
    /// Serialization helper
    /// </summary>
    public static TimeDisplay? Deserialize(XElement xEl)
    {
      if (null == xEl)
      {
        return null;
      }
      return xEl.GetAttributeAsEnum<TimeDisplay>("value");
    }
  }
}
