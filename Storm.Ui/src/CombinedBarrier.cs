/*
 * Joins two child barriers into one: Start starts both, and each child property change re-checks
 * both statuses, reporting Ready with joined, converted results once both are Ready, or Failed and
 * disposing everything once either fails.
 */
using System.ComponentModel;
using System;
using Ellevo.Data;
using System.Linq;

namespace Storm.Ui
{
	public class CombinedBarrier<S, X, R> : GenericBarrier<S, R>
	{
		private GenericBarrier<S, X> _first;
		private GenericBarrier<S, X> _second;
		private Func<X, R> _converter;

		public CombinedBarrier(GenericBarrier<S, X> first, GenericBarrier<S, X> second, Func<X, R> converter)
		{
			_first = first;
			_second = second;
			_converter = converter;

			_first.PropertyChanged += this.OnFetcherPropertyChanged;
			_second.PropertyChanged += this.OnFetcherPropertyChanged;
		}

		public override void Start()
		{
			_first.Start();
			_second.Start();
		}

		private void OnFetcherPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_first.Status == SynchronizationStatus.Ready &&
				_second.Status == SynchronizationStatus.Ready)
			{
				this._status = SynchronizationStatus.Ready;
				// The first child's results come before the second's, and Select is deferred, so
				// the converter runs only when Results is enumerated.
				this.Results = _first.Results.Concat(_second.Results).Select(this._converter);
				this.FireStatusPropertyChange();
			}
			else if (_first.Status == SynchronizationStatus.Failed ||
				_second.Status == SynchronizationStatus.Failed)
			{
				this._status = SynchronizationStatus.Failed;
				this.FireStatusPropertyChange();
				// Dispose unsubscribes this handler and disposes both children, so no later change
				// reaches this barrier.
				Dispose();
			}
		}



		public override void Dispose()
		{
			_first.PropertyChanged -= this.OnFetcherPropertyChanged;
			_second.PropertyChanged -= this.OnFetcherPropertyChanged;
			_first.Dispose();
			_second.Dispose();

			base.Dispose();
		}

	}
}
