/*
 * Projects each element of a source sequence through a selector on demand, calling it at most once
 * per position and only when Current is read. A null source gives an empty sequence, but a null
 * selector throws at construction. Each GetEnumerator call opens a fresh source enumerator and
 * wraps it in a private enumerator that caches the projected value.
 */
using QuadeRex.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public class SelectEnumerable<TSource, TResult> : IEnumerable<TResult>
    {
        private readonly IEnumerable<TSource> _collection;
        private readonly Func<TSource, TResult> _selector;

        public SelectEnumerable(IEnumerable<TSource> collection, Func<TSource, TResult> selector)
        {
            ExceptionHelpers.ThrowIfNull(selector, nameof(selector));

            _collection = collection;
            _selector = selector;
        }

        public IEnumerator<TResult> GetEnumerator()
        {
            if (_collection == null)
                return EmptyEnumerator<TResult>.Instance;

            return new SelectEnumerator(_selector, _collection.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        sealed class SelectEnumerator : IEnumerator<TResult>
        {
            /// <summary>
            /// True while the current position has not been projected yet; MoveNext sets it from
            /// the source's result, and Current clears it after calling the selector.
            /// </summary>
            private bool _empty;
            private TResult _current;
            private readonly IEnumerator<TSource> _enumerator;
            private Func<TSource, TResult> _selector;

            public SelectEnumerator(Func<TSource, TResult> selector, IEnumerator<TSource> enumerator)
            {
                _selector = selector;
                _enumerator = enumerator;
                _current = default(TResult);
                _empty = true;
            }

            #region IEnumerator

            public TResult Current
            {
                get
                {
                    if (_empty)
                    {
                        _current = _selector(_enumerator.Current);
                        _empty = false;
                    }
                    return _current;
                }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                EnsureNotDisposed();

                // The flag takes MoveNext's result: true means a new element is waiting to be
                // projected, and false means Current past the end returns the cached value without
                // calling the selector.
                if ((_empty = _enumerator.MoveNext()) == true)
                    _current = default(TResult);

                return _empty;
            }

            public void Reset()
            {
                EnsureNotDisposed();

                // Clearing the cache along with the source reset makes the next Current project
                // again instead of returning the old value.
                _current = default(TResult);
                _empty = true;
                _enumerator.Reset();
            }

            private void EnsureNotDisposed()
            {
                if (_enumerator == null)
                    ExceptionHelpers.ThrowObjectDisposed(nameof(SelectEnumerator));
            }

            #endregion IEnumerator

            #region IDisposable

            public void Dispose()
            {
                _enumerator?.Dispose();

                // Since _empty ends up false, Current after Dispose returns default and never
                // calls the cleared selector.
                _selector = null;
                _current = default(TResult);
                _empty = false;
            }

            #endregion IDisposable
        }
    }
}
