using System.Collections.Generic;

namespace QuadeRex;

public interface Iterable<out T> : IEnumerable<T>
{
   Iterator<T> GetIterator( );
}
