/*
 * Wraps another FixedPageNewsTree so that its property-change notifications are raised again on a
 * given SynchronizationContext, while every property and method reads straight through to the
 * wrapped tree on the caller's thread. The constructor subscribes to the wrapped tree's
 * PropertyChanged. Dispose unsubscribes, drops the reference and then runs the dispose callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Functional;


namespace Ellevo.Data.TorriRix
{
	internal class FixedPageNewsTreeSyncView: LiveObjectBase, FixedPageNewsTree, IDisposable
	{
		public FixedPageNewsTreeSyncView(FixedPageNewsTree parent, SynchronizationContext syncContext, Action onDispose)
		{
			_parent = parent;
			_syncContext = syncContext;
			_onDispose = onDispose;

			_parent.PropertyChanged += OnParentPropertyChanged;
		}

		private void OnParentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Post queues the work asynchronously, so listeners get the notification later on the
			// context's thread. Only the captured property name is passed on, not the original
			// sender.
			_syncContext.Post(_ => OnPropertyChanged(e.PropertyName), null);
		}

		public SynchronizationStatus Status
		{
			get
			{
				return _parent.Status;
			}
		}
		public string ErrorMessage
		{
			get
			{
				return _parent.ErrorMessage;
			}
		}
		public string Description
		{
			get
			{
				return _parent.Description;
			}
		}
		public FixedPageNewsFolder Parent
		{
			get
			{
				return _parent.Parent;
			}
		}
		public IEnumerable<FixedPageNewsHeader> Items
		{
			get
			{
				return _parent.Items;
			}
		}
		public IEnumerable<FixedPageNewsFolder> Folders
		{
			get
			{
				return _parent.Folders;
			}
		}
		public IEnumerable<FixedPageNewsFolder> Path
		{
			get
			{
				return _parent.Path;
			}
		}

		public FixedPageTreeIndexer GetTreeIndexer()
		{
			return _parent.GetTreeIndexer();
		}
		public IIndexedSet<FixedPageNewsSource> GetSourcesIndexer()
		{
			return _parent.GetSourcesIndexer();
		}
		public IEnumerable<NewsSourcePage> GetPagesForSource(string source)
		{
			return _parent.GetPagesForSource(source);
		}

		public void Dispose()
		{
			_parent.PropertyChanged -= OnParentPropertyChanged;
			_parent = null;
			// The callback is cleared after it runs, so it does not run again from this instance.
			if (_onDispose != null)
			{
				_onDispose();
				_onDispose = null;
			}
		}


		#region	Private Fields
		private FixedPageNewsTree _parent;
		private SynchronizationContext _syncContext;
		private Action _onDispose;

		#endregion
	}
}
