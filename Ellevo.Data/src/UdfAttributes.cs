/*
 * Holds the string constant used as the IsCurve attribute key.
 */
namespace Ellevo.Data
{
  public static class UdfAttributes
  {
    public const string IsCurve = "IS_CURVE";
  }
}
