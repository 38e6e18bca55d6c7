/*
 * Builds a three-stage chain over the matrix symbols: a search-then-precision chain feeds its
 * symbols into MatrixDatesFetcher, whose ForwardCurveDate results pass unchanged through identity
 * converters.
 */
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Storm.Layout;

namespace Storm.Ui
{
    internal class MatrixFetcher : ChainedBarrier<SelectedMatrixSymbol, SelectedMatrixSymbol, ForwardCurveDate, ForwardCurveDate>
    {
        public MatrixFetcher(AsyncServerConnection connection, IEnumerable<SelectedMatrixSymbol> symbols) : base(
            new ChainedBarrier<SelectedMatrixSymbol, SelectedMatrixSymbol, SelectedMatrixSymbol, SelectedMatrixSymbol>(
                new SymbolSearchFetcher<SelectedMatrixSymbol>(symbols), new SymbolPrecisionFetcher<SelectedMatrixSymbol>(symbols), x => x), new MatrixDatesFetcher(connection, symbols),
            x => x)
        {
        }
    }
}
