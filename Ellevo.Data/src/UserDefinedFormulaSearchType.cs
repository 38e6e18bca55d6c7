/*
 * Formula name matching mode: exact match or prefix match.
 */
namespace Ellevo.Data
{
  public enum UserDefinedFormulaSearchType
  {
    Exact,
    StartsWith
  }
}
