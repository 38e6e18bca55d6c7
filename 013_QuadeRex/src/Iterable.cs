using System.Collections.Generic;

namespace QuadeRex;

public interface Iterable<T> : IEnumerable<T>
{
   Iterator<T> GetIterator( );
}
