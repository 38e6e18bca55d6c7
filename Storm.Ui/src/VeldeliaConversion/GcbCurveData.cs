using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.DataSource;
using Ellevo.Data.TorriRix;
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion
{
    internal static class AuxGcbData
    {
        /// <summary>
        /// Prefix strings and key-field names shared with GdmCurvesManager; the three KeyField
        /// values are the table key names passed on to TableData.
        /// </summary>
        public const string CurveUriMvPrefix = "#DG.";
        public const string FinalVersion = "FINAL";
        public const string CurveUriGcbPrefix = "curve://";
        public const string KeyFieldTenor = "Tenor";
        public const string KeyFieldAbsolute = "Absolute";
        public const string KeyFieldRelative = "Relative";

        /// <summary>
        /// Empties the static field cache so the next lookup loads fields again.
        /// </summary>
        internal static void InvalidateCaches()
        {
            CachedTableFields.Clear();
        }
        
        /// <summary>
        /// Static, so entries outlive any single conversion; values are tasks, so a load that has
        /// already started can be handed to later lookups through AuxTools.ResolveMvFieldAsync.
        /// </summary>
        private static readonly Dictionary<string, Task<IFieldCollection<ResolvedField>>> CachedTableFields = new();

        /// <summary>
        /// Delegates to AuxTools with a deferred loader for this symbol's table fields and a filter
        /// that keeps only fields whose IsDefault is false; the cancellation token is captured by
        /// the loader lambda.
        /// </summary>
        internal static async ValueTask<(ResultNameConversion status, ResolvedField fieldData)> ResolveMvTableFieldAsync(string gcbFieldName, string symbol,
            IFieldLoader fieldLoader, CancellationToken cancellationToken)
        {
            return await AuxTools.ResolveMvFieldAsync(gcbFieldName, symbol, CachedTableFields,
                () => fieldLoader.GetTableFieldsAsync(symbol, cancellationToken),
                f => !f.IsDefault);
        }

        internal static bool HasAbsoluteTenors(IReadOnlyList<string> tenors)
        {
            // Regex requires a leading 1 or 2, three more digits, and at least one further
            // character: "1234X" matches, "12M" does not, and a bare "2000" does not because of
            // the trailing ".+".
            var hasAbsoluteTenors = tenors.Any(t => Regex.IsMatch(t, "^(1|2)\\d{3}.+$"));
            return hasAbsoluteTenors;
        }

        /// <summary>
        /// Compares the string form of each tenor object against the string overload.
        /// </summary>
        internal static bool HasAbsoluteTenors(ICollection<object> tenors)
        {
            var hasAbsoluteTenors = HasAbsoluteTenors(tenors.Select(t => t.ToString()).ToList());
            return hasAbsoluteTenors;
        }
        
        /// <summary>
        /// Builds the request for one curve symbol, with one column per requested field and the
        /// field types keyed by field name.
        /// </summary>
        internal static TableData.SymbolData CreateSymbol(GcbCurveData gcbCurveData,
            string symbol,
            List<ResolvedField> fields,
            CurveType curveType)
        {
            // Static and live curves carry their on-date as text; only series curves use a
            // nullable DateTime. Any other curve type throws.
            Type convertedOnDateType = curveType switch
            {
                CurveType.Static => typeof(string),
                CurveType.Live => typeof(string),
                CurveType.Series => typeof(DateTime?),
                _ => throw new ArgumentOutOfRangeException(nameof(curveType), curveType, null),
            };

            // A cell reference takes priority over a fixed date; when neither is set, the symbol
            // has no on-date.
            ICurveDate? onDate = null;
            if (gcbCurveData.CellOnDate != null)
            {
                onDate = new CellReferenceDate(gcbCurveData.CellOnDate, null, gcbCurveData.OnDate);
            }
            else if (gcbCurveData.OnDate.HasValue)
            {
                onDate = new ExactDate { Date = gcbCurveData.OnDate.Value };
            }

            // ToDictionary throws if two fields share a name, so field names must be unique.
            return new TableData.SymbolData(
                symbol, null, fields.Select(f => f.Name).ToArray(), onDate, null,
                null, "Description", new[] { "Name", "Profile" },
                fields.ToDictionary(f => f.Name, f => f.FieldType), convertedOnDateType,
                EmptyTenorsFilter.None);
        }
        
        internal static List<TableData.SymbolData> GetSymbolDatas(
            ReadOnlyArray<GcbCurveData> gcbCurves,
            List<ResolvedField> fields,
            List<string> issues,
            CurveType curveType
            )
        {
            return GetSymbolDatas(gcbCurves, fields, issues, curveType, false);
        }
        
        /// <summary>
        /// Processes every curve before failing, so the issues list names all curves without a
        /// translated symbol, not just the first. The message depends on isFromGdm, and each
        /// message identifies the curve as "Category/Code".
        /// </summary>
        internal static List<TableData.SymbolData> GetSymbolDatas(
            ReadOnlyArray<GcbCurveData> gcbCurves,
            List<ResolvedField> fields,
            List<string> issues,
            CurveType curveType,
            bool isFromGdm)
        {
            var hadIssue = false;
            var symbolDatasList = new List<TableData.SymbolData>();
            foreach (var gcbCurveData in gcbCurves)
            {
                var symbol = gcbCurveData.MvSymbol;
                if (symbol == null)
                {
                    if (isFromGdm)
                    {
                        issues.Add(string.Format(Properties.Resources.VeldeliaConversion_Issues_GdmNoSymbolCurveFound,
                            gcbCurveData.Category + "/" + gcbCurveData.Code));
                    }
                    else
                    {
                        issues.Add(string.Format(Properties.Resources.VeldeliaConversion_Issues_GdmNoSymbolFound,
                        gcbCurveData.Category + "/" + gcbCurveData.Code));
                    }
                    
                    hadIssue = true;
                    continue;
                }

                symbolDatasList.Add(CreateSymbol(gcbCurveData, symbol, fields, curveType));
            }

            // One exception for the whole batch; callers catch VeldeliaCurveConfigException and
            // report the collected issues.
            if (hadIssue)
            {
                throw new VeldeliaCurveConfigException();
            }

            return symbolDatasList;
        }
    }

    /// <summary>
    /// Describes one curve formula found on the sheet: its cell position, the curve identity, an
    /// optional on-date or on-date cell, an optional version, and its symbol mapping.
    /// </summary>
    public class GcbCurveData : IWithSymbolMapping
    {
        public GcbCurveData(int row, int column, string category,
            string Code, string profile,
            DateTime? onDate = null, string? version = null, string? cellOnDate = null,
            SymbolMapping? symbolMapping = null)
        {
            Row = row;
            Column = column;
            Category = category;
            this.Code = Code;
            Profile = profile;
            OnDate = onDate;
            Version = version;
            CellOnDate = cellOnDate;
            SymbolMapping = symbolMapping;
        }
        
        public int Row { get; }
        public int Column { get; }
        
        public string Category { get; init; }
        public string Code { get; init; }
        public string Profile { get; init; }
        
        public DateTime? OnDate { get; init; }
        public string? Version { get; init; }
        public string? CellOnDate { get; init; }

        public SymbolMapping? SymbolMapping { get; set; }

        /// <summary>
        /// Requires SymbolMapping to be set; reading this while it is null throws instead of
        /// returning null.
        /// </summary>
        public string? MvSymbol => SymbolMapping!.TranslatedSymbol;

        public string Uri => ToString();

        /// <summary>
        /// A null or empty version, or "final" in any letter case, counts as the final version.
        /// </summary>
        public bool IsFinalVersion => string.IsNullOrEmpty(Version) || Version.ToUpper() == AuxGcbData.FinalVersion;
        
        public override string ToString()
        {
            var value = AuxGcbData.CurveUriGcbPrefix + Category + "/" + Code + "/" + Profile;
            if (OnDate != null)
            {
                value += "/" + OnDate.Value.ToString("dd-MM-yyyy");
            }

            if (Version != null)
            {
                value += "/" + Version;
            }

            return value;
        }
    }
}
