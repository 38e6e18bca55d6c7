using QuadeRex.Reflection;

namespace Ellevo.Data
{
  public enum TradingSession
  {
    None,
    [DisplayNameEx("Globex")]
    Night,
    [DisplayNameEx("Main")]
    Day,
    // Names callers give to the members above, and members of their own.
    Curb,
    Extended,
    Multiple,
    Regular,
    Overnight = Night
  }
}
