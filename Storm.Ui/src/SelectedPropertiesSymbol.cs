using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Ellevo.Data;

namespace Storm.Ui
{
    /// <summary>
    /// A symbol picked for a symbol-properties table: its properties, as the server gives them, once loaded (null
    /// until then). Its status is that of the loading.
    /// </summary>
    public sealed class SelectedPropertiesSymbol : WithSynchronizationStatus, IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public SelectedPropertiesSymbol(string symbol, MarketConnection connection)
        {
            Symbol = symbol;
            Load(connection);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Symbol { get; }

        public IEnumerable<SymbolProperty> SymbolProperties { get; private set; }

        public SynchronizationStatus Status { get; private set; } = SynchronizationStatus.Synchronizing;

        public string ErrorMessage { get; private set; }

        public void Dispose()
        {
            _cancellation.Cancel();
        }

        public override string ToString() => Symbol;

        private async void Load(MarketConnection connection)
        {
            try
            {
                SymbolProperties = await connection.AsFacet<SymbolPropertiesFacet>()
                    .GetSymbolProperties(new SingleSymbolEntity(Symbol), _cancellation.Token);
                Status = SynchronizationStatus.Stable;
                OnPropertyChanged(nameof(SymbolProperties));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                Status = SynchronizationStatus.Error;
                OnPropertyChanged(nameof(ErrorMessage));
            }

            OnPropertyChanged(nameof(Status));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
