/*
 * Stands in for a time series that holds no data, and declares the private wrapper contracts used
 * by the enclosing connection wrapper. The dummy always reports itself as initialized, yields
 * nothing from every iteration entry point and drops event subscriptions. Field lookup is its only
 * working query. The wrapper interfaces pair a reference count and disposal state with access to
 * the wrapped object.
 */
using System;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data {
    public partial class MarketConnectionWrapper {
        private sealed partial class DummyTimeSeries : TimeSeries {
            /// <summary>
            /// Scans _fields for the first pair whose Item1 is in the given role for the group and
            /// returns that pair's Item2; when several match, the first wins, and with no match
            /// field is null and the result is false.
            /// </summary>
            public bool TryGetFieldInRole(string subscriptionGroup, FieldRole fieldRole, out Field field) {
                var f = _fields.FirstOrNull(x => x.Item1.IsInRole(subscriptionGroup, fieldRole));
                if (f.HasValue) {
                    field = f.Value.Item2;
                    return true;
                }

                field = null;
                return false;
            }

            public Field DefaultField { get; }
            public bool IsInitialized => true;
            /// <summary>
            /// Empty accessors discard handlers, so this never fires; callers have to read
            /// IsInitialized, which is always true, instead.
            /// </summary>
            public event EventHandler<TimeSeriesChangedEventArgs> Initialized {
                add { }
                remove { }
            } 
            public SynchronizationStatus Status { get; }
            public string ErrorMessage { get; }

            public event EventHandler<TimeSeriesChangedEventArgs> Changed {
                add { }
                remove { }
            } 
            public event EventHandler<FieldsChangedEventArgs> FieldsChanged {
                add { }
                remove { }
            } 
            public event PropertyChangedEventHandler PropertyChanged {
                add { }
                remove { }
            }

            /// <summary>
            /// Ignores dt and returns the shared empty iterator, like the other enumeration
            /// members.
            /// </summary>
            public Iterator<FieldReader> From(DateTime dt) {
                return EmptyIterator<FieldReader>.Instance;
            }
            public Iterator<FieldReader> GetIterator() {
                return EmptyIterator<FieldReader>.Instance;
            }
            public System.Collections.Generic.IEnumerator<FieldReader> GetEnumerator() {
                return EmptyEnumerator<FieldReader>.Instance;
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return EmptyEnumerator<FieldReader>.Instance;
            }
            public void Dispose() { }
        }

        private interface IWrapper : IDisposable {
            int RefCount { get; }
            bool Disposed { get; }
            bool Disposing { get; }
            void IncrementRefCount();
            void ForceDispose();
        }
        /// <summary>
        /// The covariant T lets a wrapper of a derived type be used where a wrapper of its base
        /// type is expected.
        /// </summary>
        private interface IWrapper<out T> : IWrapper {
            T Real { get; }
        }
        /// <summary>
        /// The wrapper also implements the wrapped interface, so it can be handed out in place of
        /// Real.
        /// </summary>
        private interface ISymbolTreeLeafWrapper : IWrapper<SymbolTreeLeaf>, SymbolTreeLeaf {
        }
        private interface ISymbolSearchResultWrapper : IWrapper<SymbolSearchResult>, SymbolSearchResult {
        }

        private enum SymbolSearchType {
            Smart,
            Exact
        }

        private interface WithHibernationLevel {
            MarketConnectionHibernationLevel HibernationLevel { get; set; }
        }
    }
}
