/*
 * Runs two barriers in sequence and presents them as one. Start runs the first stage, and when it
 * completes its results become the second stage's sources. The second stage's results then pass
 * through the converter to become this barrier's results. An Error status in either stage is
 * copied, with its message, into this barrier. Each stage's handler detaches once that stage
 * reaches Complete or Error, so later notifications from it are ignored.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Ellevo.Data;

namespace Storm.Ui
{
    public class ChainedBarrier<S, X, Y, R> : GenericBarrier<S, R>
    {
        private GenericBarrier<S, X> _first;
        private GenericBarrier<X, Y> _second;

        private Func<Y, R> _converter;

        public ChainedBarrier(GenericBarrier<S, X> first, GenericBarrier<X, Y> second, Func<Y, R> converter)
        {
            _first = first;
            _second = second;

            _converter = converter;
            // Only the first stage is watched at construction; the second is subscribed just
            // before it starts.
            _first.PropertyChanged += OnFirstFetcherPropertyChanged;
        }
        public override void Start()
        {
            _first.Start();
        }

        private void OnFirstFetcherPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This runs on any property change, not only Status, so the status is checked on each
            // call.
            if (_first.Status == SynchronizationStatus.Complete)
            {
                //first has finished
                _first.PropertyChanged -= OnFirstFetcherPropertyChanged;

                _second.Sources = _first.Results;
                // Subscribe before Start, because a stage such as SymbolSearchFetcher can report
                // Complete synchronously inside Start itself.
                _second.PropertyChanged += OnSecondFetcherPropertyChanged;
                _second.Start();
            }
            else if (_first.Status == SynchronizationStatus.Error)
            {
                _first.PropertyChanged -= OnFirstFetcherPropertyChanged;

                _status = SynchronizationStatus.Error;
                _errorMessage = _first.ErrorMessage;

                FireStatusPropertyChange();
                FireErrorMessagePropertyChange();
            }
        }
        private void OnSecondFetcherPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_second.Status == SynchronizationStatus.Complete)
            {
                _second.PropertyChanged -= OnSecondFetcherPropertyChanged;

                _status = SynchronizationStatus.Complete;
                // Select is deferred, so the converter runs when Results is enumerated, not here.
                Results = _second.Results.Select(_converter);

                FireStatusPropertyChange();
            }
            else if (_second.Status == SynchronizationStatus.Error)
            {
                _second.PropertyChanged -= OnSecondFetcherPropertyChanged;

                _status = SynchronizationStatus.Error;
                _errorMessage = _second.ErrorMessage;

                FireStatusPropertyChange();
                FireErrorMessagePropertyChange();
            }
        }
        public override void Dispose()
        {
            _first.PropertyChanged -= OnFirstFetcherPropertyChanged;
            _second.PropertyChanged -= OnSecondFetcherPropertyChanged;

            _first.Dispose();
            _second.Dispose();

            base.Dispose();
        }
    }
}
