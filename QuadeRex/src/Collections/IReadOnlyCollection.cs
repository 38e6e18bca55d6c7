/*
 * Defines a non-generic enumerable sequence that also exposes its element count.
 */
namespace QuadeRex.Collections
{
    using System.Collections;

    public interface IReadOnlyCollection : IEnumerable
    {
        int Count { get; }
    }
}
