/*
 * Exposes the namespace name of an item as a string.
 */
namespace Ellevo.Data
{
  public interface WithNamespace
  {
    string Namespace { get; }
  }
}
