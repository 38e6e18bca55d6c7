/*
 * Completes once none of the source symbols is still synchronizing precision, then hands back the
 * source list itself as its results. Start counts the symbols whose IsPrecisionSynchronizing is
 * true and subscribes to each one. Each handler call that finds the flag false unsubscribes from
 * that symbol and decrements the count.
 */
using System.Collections.Generic;
using QuadeRex.Collections;
using Ellevo.Data;
using System.ComponentModel;

namespace Storm.Ui
{
    public class SymbolPrecisionFetcher<S> : GenericBarrier<S, S> where S : SelectedSymbolBase
    {
        private int _synchronizingSymbols;

        public SymbolPrecisionFetcher(IEnumerable<S> sourceList) : base(sourceList) { }
        public override void Start()
        {
            _sourceList.Iter(s =>
            {
                if (s.IsPrecisionSynchronizing)
                {
                    _synchronizingSymbols++;
                    s.PropertyChanged += new PropertyChangedEventHandler(this.OnSynchronizingSymbolPropertyChanged);
                }
            });

            // If no symbol is synchronizing, completion fires synchronously inside Start.
            if (_synchronizingSymbols == 0)
            {
                Results = _sourceList;
                _status = SynchronizationStatus.Complete;

                FireStatusPropertyChange();
            }
        }

        private void OnSynchronizingSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SelectedSymbolBase s = sender as SelectedSymbolBase;
            if (s.IsPrecisionSynchronizing == false)
            {
                s.PropertyChanged -= OnSynchronizingSymbolPropertyChanged;

                _synchronizingSymbols--;
                // Example: two synchronizing symbols set the count to 2, and completion fires only
                // after the second one reports false.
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
            _sourceList.Iter(s => s.PropertyChanged -= OnSynchronizingSymbolPropertyChanged);
            base.Dispose();
        }
    }
}
