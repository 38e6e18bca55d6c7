using System;
using System.Linq.Expressions;
using Ellevo.Connectivity.AvalancheClient;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        private sealed partial class FieldInfoCache
        {
            private sealed partial class LiveViewSpec
            {
                private sealed partial class Hub
                {
                    /// <summary>
                    /// A column of the quote view as the query service lists it: its field, name and description (it lists
                    /// no derivation).
                    /// </summary>
                    private static Expression< Func< AvalancheKnownFields, TabularViewColumnRecord > > GetSelectExpression() =>
                            row => new TabularViewColumnRecord( row.Fid, row.Name, row.Description, null, null, null, string.Empty, null, null );
                }
            }
        }
    }
}
