/*
 * Flags whether table support is available for an item.
 */
namespace Ellevo.Data
{
  public interface WithTableSupported
  {
    bool TableSupported { get; }
  }
}
