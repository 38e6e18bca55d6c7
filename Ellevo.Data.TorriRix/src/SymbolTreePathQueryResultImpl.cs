/*
 * Exposes the symbol-tree folders found for a symbol name as a live result that mirrors one folder
 * query's status, error and items. Paths is a proxy over an iterator that yields the query's items
 * only while the query is synchronized, and the proxy is reset when the items change. DummyResult
 * is a fixed Error result with no paths and an invalid-name message.
 */
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
	internal class SymbolTreePathQueryResultImpl : SymbolTreePathQueryResult
	{
		public class DummyResult : SymbolTreePathQueryResult
		{
			public DummyResult(string symbolName)
			{
				SymbolName = symbolName;
			}

			public string SymbolName { get; private set; }

			public System.Collections.Generic.IEnumerable<SymbolTreeFolder> Paths => EmptyEnumerable<SymbolTreeFolder>.Instance;

			public SynchronizationStatus Status => SynchronizationStatus.Error;

			public string ErrorMessage => "Invalid symbol name.";

			public event PropertyChangedEventHandler PropertyChanged
			{
				// Nothing here ever changes, so handlers are dropped instead of stored.
				add { }
				remove { }
			}
		}

		private readonly string _symbolName;
		private readonly LiveList<SymbolTreeFolder> _dataQuery;
		private readonly EnumerableProxy<SymbolTreeFolder> _pathsProxy;
		private PropertyChangedEventHandler _propertyChanged;

		public SymbolTreePathQueryResultImpl(string symbolName, LiveList<SymbolTreeFolder> dataQuery)
		{
			_symbolName = symbolName;
			_dataQuery = dataQuery;
			_pathsProxy = new EnumerableProxy<SymbolTreeFolder>(() => PathsInternal);
		}

		public SynchronizationStatus Status => _dataQuery.Status;

		public string ErrorMessage => _dataQuery.ErrorMessage;

		public string SymbolName => _symbolName;

		public System.Collections.Generic.IEnumerable<SymbolTreeFolder> Paths => _pathsProxy;

		private System.Collections.Generic.IEnumerable<SymbolTreeFolder> PathsInternal
		{
			get
			{
				// Because this is an iterator, the check runs when enumeration starts, not when
				// the property is read.
				if (Status == SynchronizationStatus.Synchronized)
				{
					foreach (var folder in _dataQuery.Items)
					{
						yield return folder;
					}
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			// Attaches to the query only for the first handler and detaches after the last, so an
			// unobserved result keeps no handler on the query.
			add
			{
				if (_propertyChanged == null)
				{
					_dataQuery.PropertyChanged += OnDataQueryPropertyChanged;
				}
				_propertyChanged += value;
			}
			remove
			{
				_propertyChanged -= value;
				if (_propertyChanged == null)
				{
					_dataQuery.PropertyChanged -= OnDataQueryPropertyChanged;
				}
			}
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			// A null argument is reported as an all-properties change.
			_propertyChanged?.Invoke(this, e ?? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
		}

		private void OnDataQueryPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// An event from any sender other than the current query is not forwarded; instead this
			// handler is removed from that sender.
			if (object.ReferenceEquals(sender, _dataQuery))
			{
				if (e.PropertyName == "Status" || e.PropertyName == "ErrorMessage")
				{
					OnPropertyChanged(e);
				} else if (e.PropertyName == "Items")
				{
					_pathsProxy.Reset();
					OnPropertyChanged(new PropertyChangedEventArgs("Paths"));
				} else if (NotifyPropertyChangedHelpers.IsAllPropertiesArgs(e))
				{
					_pathsProxy.Reset();
					OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
				}
			} else
			{
				NotifyPropertyChangedHelpers.SafeRemoveHandler(sender as INotifyPropertyChanged, OnDataQueryPropertyChanged);
			}
		}
	}
}
