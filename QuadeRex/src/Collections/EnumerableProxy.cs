/*
 * Fixes the two-parameter proxy's source type to IEnumerable<T> and passes the factory delegate
 * unchanged to the base constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace QuadeRex.Collections
{
    public class EnumerableProxy<T> : EnumerableProxy<IEnumerable<T>, T>
    {
        /// <inheritdoc/>
        public EnumerableProxy(Func<IEnumerable<T>> f) : base(f) { }
    }
}
