/*
 * Fixes the generic dated-symbol fetcher to matrix symbols and passes the connection and symbols
 * unchanged to the base class.
 */
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;

namespace Storm.Ui
{
    class MatrixDatesFetcher : SelectedSymbolWithDatesFetcher<SelectedMatrixSymbol>
    {
        public MatrixDatesFetcher(AsyncServerConnection connection, IEnumerable<SelectedMatrixSymbol> symbols)
            : base(connection, symbols)
        {
        }
    }
}
