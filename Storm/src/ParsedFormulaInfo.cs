/*
 * Carries a flag and two optional strings, settable only during object initialization.
 */
namespace Storm
{
  internal class ParsedFormulaInfo
  {
    public bool MvPrefix { get; init; }
    public string? Type { get; init; }
    public string? Parameters { get; init; }
  }
}
