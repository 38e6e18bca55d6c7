/*
 * Builds a hub for the fields of one formula. The server's field information query keeps rows
 * whose price symbol equals the formula symbol and maps them with the shared selector, and
 * FieldSetHubBase handles loading and refresh. SetId keys such a set by its formula symbol,
 * compared ordinally.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    class FormulaFieldSetHub : FieldSetHubBase
    {
        /// <summary>
        /// id is null-checked inline because FormulaSymbol is read while the base-constructor
        /// arguments are built.
        /// </summary>
        public FormulaFieldSetHub(AsyncServerConnection connection, SetId id, SyncContextKey syncContext, 
            OnFieldSetLoadedCallback fieldSetMaker, OnFieldSetHubReleaseCallback onReleaseCallback
            ) : base(id, syncContext, CreateQuery(connection, (id ?? throw new ArgumentNullException(nameof(id))).FormulaSymbol),
            fieldSetMaker, onReleaseCallback)
        {

        }

        private static AsyncQueryResult<FieldSpec> CreateQuery(AsyncServerConnection connection, string udfName)
            => QueryGenerators.GetFieldInformationAsync(connection ?? throw new ArgumentNullException(nameof(connection)))
            .Where(row => row.PriceSymbol == udfName)
            .Select(DefaultSelectorExpression)
            ;

        public class SetId : FieldSetId
        {
            public string FormulaSymbol { get; }

            public SetId(string formulaSymbol)
            {
                FormulaSymbol = formulaSymbol ?? throw new ArgumentNullException(nameof(formulaSymbol));
            }

            /// <summary>
            /// An inline formula is wrapped as a FormulaEntity and any other symbol as a
            /// SingleSymbolEntity. Both become a SymbolFieldSetKey.
            /// </summary>
            protected override FieldSetKey ToFieldSetKey()
            {
                if (FormulaUtilities.IsInlineFormula(FormulaSymbol))
                {
                    return SymbolFieldSetKey.From(new FormulaEntity(FormulaSymbol));
                }
                else
                {
                    return SymbolFieldSetKey.From(new SingleSymbolEntity(FormulaSymbol));
                }
            }

            public override bool Equals(FieldSetId other)
                => other is SetId that && (ReferenceEquals(this, other) || string.Equals(this.FormulaSymbol, that.FormulaSymbol));

            public override bool Equals(object obj)
                => (obj is SetId that && (this == that || string.Equals(this.FormulaSymbol, that.FormulaSymbol)));

            /// <summary>
            /// Hashes only FormulaSymbol, which agrees with both Equals overloads.
            /// </summary>
            public override int GetHashCode() => FormulaSymbol.GetHashCode();

            /// <summary>
            /// Used wherever the hub embeds its id in trace and error text, for example "Formula
            /// 'X'".
            /// </summary>
            public override string ToString() => "Formula '" + FormulaSymbol + "'";
        }
    }
}
