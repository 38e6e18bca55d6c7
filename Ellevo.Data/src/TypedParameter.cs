/*
 * Parameter whose Value is exposed with its concrete type T.
 */
namespace Ellevo.Data
{
  public interface TypedParameter<T> : Parameter
  {
    T Value { get; }
  }
}
