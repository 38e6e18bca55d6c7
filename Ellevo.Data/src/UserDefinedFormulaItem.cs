/*
 * Namespaced formula item carrying an optional visibility.
 */
namespace Ellevo.Data
{
  public interface UserDefinedFormulaItem : WithNamespace
  {
    Ellevo.Data.UserDefinedFormulaVisibility? Visibility { get; }
  }
}
