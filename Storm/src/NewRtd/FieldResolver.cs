/*
 * Maps a requested field name on one symbol to the name used downstream. Key fields become
 * UniversalKeyName: either the alias "date" or the symbol's intraday historic key name. Other
 * names are looked up among the symbol's intraday custom fields. The name passed in is returned
 * unchanged when the lookup gives no name or throws SynchronizationStatusErrorException.
 */
using System;
using System.Threading.Tasks;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;

namespace Storm.NewRtd
{
    /// <summary>
    /// Resolve field name on single security.
    /// </summary>
    internal class FieldResolver : IFieldResolver<SymbolData>
    {
        public static string UniversalKeyName => string.Empty;

        public static bool IsUniversalKeyAlias(string fieldName)
        {
            // Case-insensitive, so "Date" and "DATE" also count as the alias.
            return "date".Equals(fieldName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUniversalKeyName(string fieldName)
        {
            return string.Equals(fieldName, UniversalKeyName, StringComparison.OrdinalIgnoreCase);
        }

        public async ValueTask<string> ResolveFieldAsync(SymbolData symbol, string fieldName)
        {
            try
            {
                // The key check runs first, so a key field never reaches the custom-field lookup.
                if (await IsKeyFieldAsync(symbol.Symbol, fieldName))
                {
                    return UniversalKeyName;
                }

                var field = await StormCustomFields.GetField(symbol.Symbol, fieldName, AggregationType.Intraday);

                // A found field with a null Name falls back to the requested name.
                return field.Name ?? fieldName;
            }
            catch (SynchronizationStatusErrorException)
            {
                // Return without resolve field name.
                return fieldName;
            }
        }

        public static async ValueTask<bool> IsKeyFieldAsync(string symbol, string fieldName)
        {
            if (IsUniversalKeyAlias(fieldName))
            {
                return true;
            }

            var historicKey = await StormCustomFields.GetHistoricKey(symbol, AggregationType.Intraday);
            // This string.Equals is ordinal and case-sensitive, unlike the alias check, so "Time"
            // does not match a historic key named "time".
            return fieldName.Equals(historicKey.Name);
        }
    }
}
