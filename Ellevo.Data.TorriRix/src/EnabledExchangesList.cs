/*
 * Turns a live list of exchange names into a set, so the indexer answers membership in constant
 * time. While it has subscribers, it listens to the source list. It rebuilds the set when the
 * items change and forwards status and error changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
	public class EnabledExchangesList : WithSynchronizationStatus
	{
		private readonly LiveList<String> _data;
		private PropertyChangedEventHandler _propertyChanged;
		private readonly HashSet<string> _set = new HashSet<string>();

		public EnabledExchangesList(LiveList<string> data)
		{
			_data = data;
			RebuildMap();
		}

		void RebuildMap()
		{
			_set.Clear();
			foreach (var item in _data.Items)
			{
				_set.Add(item);
			}
		}

		void OnDataChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == null || e.PropertyName == nameof(LiveList<string>.Items))
			{
				RebuildMap();
				// An items change is forwarded as an all-properties event (null name), because the
				// indexer's answers may change for any name.
				_propertyChanged?.Invoke(this, e.PropertyName == null ? e : new PropertyChangedEventArgs(null));
			}
			else if (e.PropertyName == nameof(Status) || e.PropertyName == nameof(ErrorMessage))
			{
				_propertyChanged?.Invoke(this, e);
			}
		}

		public SynchronizationStatus Status => _data.Status;

		public string ErrorMessage => _data.ErrorMessage;

		public bool this[string exchange] => _set.Contains(exchange);

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// The first subscriber attaches to the source and rebuilds the set, since items
				// may have changed while nothing was listening.
				if (_propertyChanged == null)
				{
					_data.PropertyChanged += OnDataChanged;
					RebuildMap();
				}
				_propertyChanged += value;
			}
			remove
			{
				_propertyChanged -= value;
				// The source subscription is dropped once the last handler is removed.
				if (_propertyChanged == null)
				{
					_data.PropertyChanged -= OnDataChanged;
				}
			}
		}
	}
}
