/*
 * Compiles an expression tree to a delegate and caches the result per A, B pair, keyed with
 * ExpressionComparer, so later equal expressions reuse it. Each lookup and insert for a pair runs
 * under a lock on that pair's cache.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class CompileCacher
    {
        public static Func<A, B> CompileCached<A, B>(this Expression<Func<A, B>> ex)
        {
            // The lock makes the miss check, compile and store one step per type pair.
            lock (CompiledFunctionCache<A, B>.Cache)
            {
                Func<A, B> function;
                
                if (!CompiledFunctionCache<A,B>.Cache.TryGet(ex, out function))
                {
                    function = ex.Compile();
                    CompiledFunctionCache<A, B>.Cache.Set(ex, function);
                }

                return function;
            }
        }

        private static class CompiledFunctionCache<A, B>
        {
            public static readonly QuadeRex.Collections.AssociativeCache<Expression<Func<A, B>>, Func<A, B>> Cache = 
                new QuadeRex.Collections.AssociativeCache<Expression<Func<A, B>>, Func<A, B>>(50, ExpressionComparer.Instance);
        }
    }
}
