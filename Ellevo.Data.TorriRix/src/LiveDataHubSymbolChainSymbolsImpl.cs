/*
 * Loads the chain of symbols for an underlier at one expiration date through a single Avalanche
 * query, and exposes them as read-only lists together with a synchronization status. The
 * constructor starts the query at once: a query already in a terminal state is handled inline,
 * otherwise the response handler is attached and the query kept until release. A Done response
 * appends every row to one list that backs both Symbols and SymbolsInfo, an Error response records
 * the message, and either way all property changes are raised. Releasing detaches the handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
	internal partial class LiveDataHubSymbolChainSymbolsImpl : RefCountedImpl, LiveSymbolChainSymbols
	{
		private readonly IAvalancheConnection _connection;
		private readonly ChainUnderlierEntity _symbol;
		/// <summary>
		/// One backing list shared by both views; it is filled only when the query reports Done.
		/// </summary>
		private readonly List<ChainSymbolInfo> _symbols;
		private readonly SymbolsView _symbolsView;
		private readonly ReadOnlyCollectionEx<ChainSymbolInfo> _symbolsInfoReadOnly;
		private IAsyncQueryResult<ChainSymbolInfoData> _query;

		public LiveDataHubSymbolChainSymbolsImpl(IAvalancheConnection connection, ChainUnderlierEntity symbol, Action onReleasedAction, DateTime expirationDate, string securityType = "F", string exchangeCode = null, ReleasingCallback onReleasing = null, int startRefCount = 1)
			: base(onReleasedAction, onReleasing, startRefCount)
		{
			_connection = connection ?? throw new ArgumentNullException(nameof(connection));
			_symbol = symbol;
			_symbols = new List<ChainSymbolInfo>();
			_symbolsView = new SymbolsView(_symbols);
			_symbolsInfoReadOnly = new ReadOnlyCollectionEx<ChainSymbolInfo>(_symbols);
			
			// Subscribing inside the constructor means the status may already be Success or Error
			// by the time the constructor returns.
			Subscribe(expirationDate, securityType, exchangeCode);
		}

		private void Subscribe(DateTime expirationDate, string securityType, string exchangeCode)
		{
			Status = SynchronizationStatus.Pending;
			ErrorMessage = null;
			_symbols.Clear();

			var query = GetChain(_connection, _symbol.Expression, expirationDate, securityType, exchangeCode);
			// A query that has already finished is handled here without attaching a handler, so
			// _query stays null and OnReleased has nothing to detach.
			if (Helpers.IsTerminalState(query))
			{
				OnQueryResponseReceived(query);
			}
			else
			{
				_query = query;
				query.ResponseReceived += OnQueryResponseReceived;
			}
		}

		protected override void OnReleased()
		{
			if (_query != null)
			{
				_query.ResponseReceived -= OnQueryResponseReceived;
				_query = null;
			}
		}

		private void OnQueryResponseReceived(IAsyncQueryResult<ChainSymbolInfoData> query)
		{
			if (query.DownloadStatus == DownloadStatus.Done)
			{
				foreach (var symbol in query)
				{
					_symbols.Add(symbol);
				}

				Status = SynchronizationStatus.Success;
			}
			else if (query.DownloadStatus == DownloadStatus.Error)
			{
				// A null error description falls back to "Unknown error.".
				ErrorMessage = query.ErrorDescription?.ToString() ?? "Unknown error.";
				Status = SynchronizationStatus.Error;
			}

			// Raised for every response, including ones in a non-terminal state that change
			// neither the list nor the status.
			PropertyChanged?.RaiseAllPropertiesChanged(this);
		}

		#region Implementation of LiveSymbolChainSymbols

		public IReadOnlyListEx<SymbolEntity> Symbols => _symbolsView;
		
		public IReadOnlyListEx<ChainSymbolInfo> SymbolsInfo => _symbolsInfoReadOnly;

		#endregion

		#region Implementation of WithSynchronizationStatus

		public SynchronizationStatus Status { get; private set; }
		public string ErrorMessage { get; private set; }

		#endregion

		#region Implementation of INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
	}
}
