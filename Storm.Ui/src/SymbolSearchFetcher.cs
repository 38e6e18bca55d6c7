/*
 * Completes once every symbol search that was in progress at Start has ended, then returns the
 * source list unchanged. Start counts the symbols whose Search status is InProgress and subscribes
 * to each Search object. Each finished search unsubscribes and decrements the count.
 */
using System.Collections.Generic;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.Layout;
using System.ComponentModel;

namespace Storm.Ui
{
    public class SymbolSearchFetcher<S> : GenericBarrier<S, S> where S : ISelectedSymbol
    {
        private int _synchronizingSymbols;

        public SymbolSearchFetcher(IEnumerable<S> sourceList) : base(sourceList) { }
        public override void Start()
        {
            _sourceList.Iter(s =>
            {
                // A symbol with a null Search is treated as already resolved and is not counted.
                if (s.Search?.Status == SynchronizationStatus.InProgress)
                {
                    _synchronizingSymbols++;
                    s.Search.PropertyChanged += new PropertyChangedEventHandler(this.OnSynchronizingSymbolPropertyChanged);
                }
            });
            if (_synchronizingSymbols == 0)
            {
                Results = _sourceList;
                _status = SynchronizationStatus.Complete;

                FireStatusPropertyChange();
            }
        }

        private void OnSynchronizingSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SymbolResolutionResult s = sender as SymbolResolutionResult;
            // Faulted counts as finished, so a failed search still lets this barrier reach
            // Complete rather than Error.
            if (s.Status == SynchronizationStatus.Complete || s.Status == SynchronizationStatus.Faulted)
            {
                s.PropertyChanged -= OnSynchronizingSymbolPropertyChanged;

                _synchronizingSymbols--;
                if (_synchronizingSymbols == 0)
                {
                    Results = _sourceList;
                    _status = SynchronizationStatus.Complete;

                    FireStatusPropertyChange();
                }
            }
        }

        public override void Dispose()
        {
            // The null check mirrors Start, where symbols without a Search were never subscribed.
            _sourceList.Iter(s => { if (s.Search != null) s.Search.PropertyChanged -= OnSynchronizingSymbolPropertyChanged; });
            base.Dispose();
        }
    }
}
