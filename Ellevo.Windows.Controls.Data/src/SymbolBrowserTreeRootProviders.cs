/*
 * Defines the symbol-browser tree providers and exposes one shared instance of each. Each provider
 * names its own store keys for pinned folders, expanded branches and display mode, so the trees
 * keep that state apart. Each reads its tree root from a facet of the market connection and runs
 * searches through a facet after logging a telemetry event. Because the instances are static, a
 * TelemetryLogger set on one is seen by every user of that provider.
 */
using System.Reflection;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls.Data.Telemetry;

namespace Ellevo.Windows.Controls.Data
{
    public static class SymbolBrowserTreeRootProviders
    {
        public class SymbolTreeRootProvider : ISymbolBrowserTreeRootProvider
        {
            public string PinnedFoldersStoreKey => "HistoryFolders";
            public string ExpandedBranchesStoreKey => "HistoryExpandedBranches";
            public string SymbolBrowserDisplayModeKey => "HistoryDisplayMode";

            /// <summary>
            /// Gives null when the facet lookup gives null, so callers must handle a missing root.
            /// </summary>
            public SymbolTreeBranch GetRootBranch(MarketConnection dataSource) => dataSource.AsFacetSafe<SymbolTreeFacet>()?.SymbolTreeRoot;

            public SymbolSearchResult SymbolSearch(MarketConnection dataSource, string searchString, int criteria = 0, string searchRootFolder = null)
            {
                // Null or empty text returns null without logging or querying, so a cleared search
                // box never issues a search request.
                if (!string.IsNullOrEmpty(searchString))
                {
                    // Logged before the search call, so a search that finds no facet is still
                    // recorded; tracing is skipped while TelemetryLogger is null, which is its
                    // default.
                    TelemetryLogger?.Trace(new ServerRequestEvent
                    {
                        Name = "SmartSymbolSearch",
                        Parameters = new { criteria, searchString, searchRootFolder },
                        MethodData = MethodBase.GetCurrentMethod()
                    });
                    // Criteria and the search root folder pass through unchanged to the smart
                    // search.
                    return dataSource.AsFacetSafe<SymbolSearchFacet>()?.SmartSymbolSearch(searchString, criteria, searchRootFolder);
                }
                return null;
            }

            public ITelemetryLogger TelemetryLogger { get; set; } = null;
        }

        public class ForwardCurveRootsTreeRootProvider : ISymbolBrowserTreeRootProvider
        {
            public string PinnedFoldersStoreKey => "CurveFolders";
            public string ExpandedBranchesStoreKey => "CurveExpandedBranches";
            public string SymbolBrowserDisplayModeKey => "CurveDisplayMode";

            /// <summary>
            /// Reads the same CurveTreeRoot property as the local curves provider; only the store
            /// keys and the search call differ.
            /// </summary>
            public SymbolTreeBranch GetRootBranch(MarketConnection dataSource) => dataSource.AsFacetSafe<RootSymbolsFacet>()?.CurveTreeRoot;

            public SymbolSearchResult SymbolSearch(MarketConnection dataSource, string searchString, int criteria = 0, string searchRootFolder = null)
            {
                if (!string.IsNullOrEmpty(searchString))
                {
                    TelemetryLogger?.Trace(new ServerRequestEvent
                    {
                        Name = "RootSymbolSearch",
                        Parameters = new { IsDataHub = false, searchString, RootSymbolType = nameof(RootSymbolType.ForwardCurve) },
                        MethodData = MethodBase.GetCurrentMethod()
                    });
                    // Searches forward-curve root symbols with null as third argument and zero as
                    // fourth, honouring searchRootFolder; criteria is not used.
                    return dataSource.AsFacetSafe<RootSymbolsFacet>()?.RootSymbolSearch(searchString, RootSymbolType.ForwardCurve, null, 0, searchRootFolder);
                }
                return null;
            }

            public ITelemetryLogger TelemetryLogger { get; set; } = null;
        }

        public class LocalCurvesTreeRootProvider : ISymbolBrowserTreeRootProvider
        {
            public string PinnedFoldersStoreKey => "LocalCurveFolders";
            public string ExpandedBranchesStoreKey => "LocalCurveExpandedBranches";
            public string SymbolBrowserDisplayModeKey => "LocalCurveDisplayMode";

            public SymbolTreeBranch GetRootBranch(MarketConnection dataSource) => dataSource.AsFacetSafe<RootSymbolsFacet>()?.CurveTreeRoot;

            public SymbolSearchResult SymbolSearch(MarketConnection dataSource, string searchString, int criteria = 0, string searchRootFolder = null)
            {
                if (!string.IsNullOrEmpty(searchString))
                {
                    TelemetryLogger?.Trace(new ServerRequestEvent
                    {
                        Name = "RootSymbolSearch",
                        Parameters = new { IsDataHub = true, searchString, RootSymbolType = nameof(RootSymbolType.ForwardCurve) },
                        MethodData = MethodBase.GetCurrentMethod()
                    });
                    // Passes true as third argument and drops both criteria and searchRootFolder,
                    // unlike the forward-curve provider.
                    return dataSource.AsFacetSafe<RootSymbolsFacet>()?.RootSymbolSearch(searchString, RootSymbolType.ForwardCurve, true);
                }
                return null;
            }

            public ITelemetryLogger TelemetryLogger { get; set; } = null;
        }

        public class CurveSeriesTreeRootProvider : ISymbolBrowserTreeRootProvider
        {
            public string PinnedFoldersStoreKey => "CurveSeriesFolders";
            public string ExpandedBranchesStoreKey => "CurveSeriesExpandedBranches";
            public string SymbolBrowserDisplayModeKey => "CurveSeriesDisplayMode";

            /// <summary>
            /// Roots the tree at CurveSeriesTreeRoot, while the search below queries forward-curve
            /// root symbols exactly as the local curves provider does.
            /// </summary>
            public SymbolTreeBranch GetRootBranch(MarketConnection dataSource) => dataSource.AsFacetSafe<RootSymbolsFacet>()?.CurveSeriesTreeRoot;

            public SymbolSearchResult SymbolSearch(MarketConnection dataSource, string searchString, int criteria = 0, string searchRootFolder = null)
            {
                // Same empty-text rule as the other providers, written as an early return.
                if (string.IsNullOrEmpty(searchString))
                    return null;

                TelemetryLogger?.Trace(new ServerRequestEvent
                {
                    Name = "RootSymbolSearch",
                    Parameters = new { IsDataHub = true, searchString, RootSymbolType = nameof(RootSymbolType.ForwardCurve) },
                    MethodData = MethodBase.GetCurrentMethod()
                });

                return dataSource.AsFacetSafe<RootSymbolsFacet>()?.RootSymbolSearch(searchString, RootSymbolType.ForwardCurve, true);
            }

            public ITelemetryLogger TelemetryLogger { get; set; } = null;
        }

        /// <summary>
        /// AggregationToRootProvider hands out this instance and CurveRootsTreeProvider, so both
        /// are shared by every binding that uses that converter.
        /// </summary>
        public static ISymbolBrowserTreeRootProvider SymbolTreeProvider { get; } = new SymbolTreeRootProvider();

        public static ISymbolBrowserTreeRootProvider CurveRootsTreeProvider { get; } = new ForwardCurveRootsTreeRootProvider();

        public static ISymbolBrowserTreeRootProvider LocalCurvesTreeProvider { get; } = new LocalCurvesTreeRootProvider();

        public static ISymbolBrowserTreeRootProvider CurveSeriesTreeProvider { get; } = new CurveSeriesTreeRootProvider();
    }
}
