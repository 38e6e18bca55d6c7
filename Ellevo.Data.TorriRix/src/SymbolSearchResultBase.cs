/*
 * Common base for live symbol search results. It holds a query and the enabled-exchange map,
 * derives its status and error text from both, and exposes results through a proxy over the
 * subclass's ResultsInternal. It attaches to the sources' PropertyChanged events only while it has
 * listeners of its own, and turns their changes into its own notifications, resetting the proxy
 * when items or exchange status change. Disposing it also disposes both sources when they are
 * disposable, so the result owns them.
 */
using System;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
	internal abstract class SymbolSearchResultBase<TData, TLeaf> : IDisposable 
		where TData : class, MarketSymbol
		where TLeaf: class, MarketSymbol
	{
		private readonly EnumerableProxy<TLeaf> _proxy;
		private PropertyChangedEventHandler _propertyChanged;

		public SymbolSearchResultBase(string searchString, LiveList<TData> dataQuery, LiveMap<string, Exchange> enabledExchanges)
		{
			SearchString = searchString;
			DataQuery = dataQuery;
			EnabledExchanges = enabledExchanges;
			// The lambda defers to the virtual ResultsInternal, so a subclass supplies its results
			// without touching the proxy.
			_proxy = new EnumerableProxy<TLeaf>(() => ResultsInternal);
		}

		~SymbolSearchResultBase()
		{
			// Finalization passes false, so the sources are not disposed from the finalizer
			// thread.
			Dispose(false);
		}

		public string SearchString { get; }

		public virtual SynchronizationStatus Status => WithSynchronizationStatusHelpers.GetAggregatedStatus(
			DataQuery, EnabledExchanges);

		public virtual string ErrorMessage => WithSynchronizationStatusHelpers.GetAggregatedErrorMessage(
			DataQuery, EnabledExchanges);

		protected LiveList<TData> DataQuery { get; }
		protected LiveMap<string, Exchange> EnabledExchanges { get; }
		protected System.Collections.Generic.IEnumerable<TLeaf> ResultsProxy => _proxy;
		protected void ResetResultsProxy() => _proxy.Reset();
		protected abstract System.Collections.Generic.IEnumerable<TLeaf> ResultsInternal { get; }

		/// <summary>
		/// An Items change resets the proxy and is reported as Results, the property this type
		/// exposes; an all-properties notification resets the proxy and is forwarded as
		/// all-properties.
		/// </summary>
		protected virtual void OnDataQueryChanged(PropertyChangedEventArgs e)
		{
			if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e) ||
				NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs, e))
			{
				RaisePropertyChanged(e);
			} else if (NotifyPropertyChangedHelpers.MatchesWith(e, "Items"))
			{
				ResetResultsProxy();
				RaisePropertyChanged(new PropertyChangedEventArgs("Results"));
			} else if (NotifyPropertyChangedHelpers.IsAllPropertiesArgs(e))
			{
				ResetResultsProxy();
				RaisePropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
			}
		}

		/// <summary>
		/// This private stub is the delegate that is both added and removed, so subscriptions stay
		/// balanced even when subclasses override OnDataQueryChanged.
		/// </summary>
		private void OnDataQueryChangedStub(object sender, PropertyChangedEventArgs e)
		{
			OnDataQueryChanged(e);
		}

		protected virtual void OnEnabledExchangesChanged(PropertyChangedEventArgs e)
		{
			// An exchange status change alters this object's aggregated Status, so results are
			// reset and every property is reported changed.
			if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e, true))
			{
				ResetResultsProxy();
				RaisePropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
			} else if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs, e, true))
			{
				RaisePropertyChanged(e);
			}
		}

		private void OnEnabledExchangesChangedStub(object sender, PropertyChangedEventArgs e)
		{
			OnEnabledExchangesChanged(e);
		}

		protected virtual void OnFirstPropertyChangedHandlerAdded()
		{
			DataQuery.PropertyChanged += OnDataQueryChangedStub;
			EnabledExchanges.PropertyChanged += OnEnabledExchangesChangedStub;
		}

		protected virtual void OnAllPropertyChangedHandlersRemoved()
		{
			DataQuery.PropertyChanged -= OnDataQueryChangedStub;
			EnabledExchanges.PropertyChanged -= OnEnabledExchangesChangedStub;
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// The first handler subscribes to the sources and removing the last one detaches
				// them, so an unobserved result keeps no handler on them.
				if (_propertyChanged == null)
				{
					OnFirstPropertyChangedHandlerAdded();
				}
				_propertyChanged += value;
			}
			remove
			{
				_propertyChanged -= value;
				if (_propertyChanged == null)
				{
					OnAllPropertyChangedHandlersRemoved();
				}
			}
		}

		protected void RaisePropertyChanged(PropertyChangedEventArgs e)
		{
			_propertyChanged?.Invoke(this, e);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				(DataQuery as IDisposable)?.Dispose();
				(EnabledExchanges as IDisposable)?.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
