/*
 * Pairs an enum of time zone handling modes with string codes for four of them; Not has no code.
 */
namespace Ellevo.Data
{
  public enum TimeZoneApplicable { Not, Default, JustDate, JustTime, JustIntuitiveDate }

  public static class TimeZoneApplicableValues
  {
    public const string Default = "DEFAULT";
    public const string JustDate = "JUST_DATE";
    public const string JustTime = "JUST_TIME";
    public const string JustIntuitiveDate = "JUST_INTUITIVE_DATE";
  }
}
