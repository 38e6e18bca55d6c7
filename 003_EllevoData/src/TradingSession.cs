using QuadeRex.Reflection;

namespace Ellevo.Data
{
  public enum TradingSession
  {
    None,
    [DisplayNameEx("Globex")]
    Night,
    [DisplayNameEx("Main")]
    Day
  }
}
