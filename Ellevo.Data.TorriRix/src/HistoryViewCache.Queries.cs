using System;
using System.Linq.Expressions;
using Ellevo.Connectivity.AvalancheClient;

namespace Ellevo.Data.TorriRix
{
    internal partial class HistoryViewCache
    {
        private partial class LiveHistoryViewSpec
        {
            private sealed partial class LiveHistoryViewSpecHub
            {
                /// <summary>
                /// The columns of the history view of the key's field set: those of its FID group, or of its formula.
                /// </summary>
                private static Expression<Func<AvalancheKnownFields, bool>> CreateWhereExpression(HistoryViewSpecKey viewSpecKey)
                {
                    switch (viewSpecKey.FieldSetId)
                    {
                        case DefaultFieldSetId defaultId: return row => row.FidGroup == defaultId.FidGroup;
                        case FidGroupFieldSetHub.SetId fidGroupId: return row => row.FidGroup == fidGroupId.FidGroup;
                        case FormulaFieldSetHub.SetId formulaId: return row => row.Formula == formulaId.FormulaSymbol;
                        default: throw new InvalidOperationException($"Unknown field set ID: '{viewSpecKey.FieldSetId}'.");
                    }
                }

                /// <summary>
                /// A column of the history view as the query service lists it: its field, name and description (it lists
                /// no derivation).
                /// </summary>
                private static Expression<Func<AvalancheKnownFields, TabularViewColumnRecord>> CreateSelectExpression() =>
                    row => new TabularViewColumnRecord(row.Fid, row.Name, row.Description, null, null, null, string.Empty, null, null);
            }
        }
    }
}
