/*
 * Holds one cache per T and R pair, since each closed generic type gets its own static field. The
 * cache maps an expression to a function that reads a sequence of R from a Stream and an int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    // Storage of JSON deserializers
    internal static class JsonDeserializerStorage<T,R>
    {
        /// <summary>
        /// Keys are compared with ExpressionComparer.Instance, which the cache is given along with
        /// 50.
        /// </summary>
        public static readonly AssociativeCache<Expression<Func<T, R>>, Func<System.IO.Stream, int, IEnumerable<R>>> Cache = 
            new AssociativeCache<Expression<Func<T, R>>, Func<Stream, int, IEnumerable<R>>>(50, ExpressionComparer.Instance);
    }
}
