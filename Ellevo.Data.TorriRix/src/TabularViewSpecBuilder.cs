/*
 * Turns a list of column records into a view spec. For each record it resolves the field key,
 * parses the derivation text (`NAME(p1,p2)`) and the attribute text (`A;B:value`) into objects,
 * and passes them to subclass factories. Build makes one pass over the records and caches one
 * column spec per distinct name in _columnSpecs. It then maps every record back through that
 * cache, so a repeated name gets the spec of its first success and records with no spec drop out.
 * Field lookup, extra derivation makers and extra attribute makers come from virtual hooks that
 * find nothing in this class, so a subclass supplies them. _stringsBuffer and _stringBuilder are
 * scratch buffers that every parse overwrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex;
using JetBrains.Annotations;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Strings;
using QuadeRex.Text;

// ReSharper disable once CheckNamespace
namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Helps to build TorriRix tabular view spec based on the view's column records.
    /// </summary>
    /// <typeparam name="TViewSpec">The type of the tabular view spec to build.</typeparam>
    /// <typeparam name="TViewColumnSpec">The type of the column spec for the view spec.</typeparam>
    public abstract class TabularViewSpecBuilder<TViewSpec, TViewColumnSpec>
        where TViewSpec : TabularViewSpec<TViewColumnSpec>
        where TViewColumnSpec : class, TabularViewColumnSpec
    {
        /// <summary>
        /// value is the text after the first colon of the attribute, or null when there is no
        /// colon; a null result means the attribute is skipped.
        /// </summary>
        protected delegate ColumnAttribute AttributeMakerFunc(string value, Field field);

        /// <summary>
        /// parameters is the shared _stringsBuffer, so a maker must read it before another parse
        /// runs; field is null for columns with no field key.
        /// </summary>
        protected delegate TabularViewDerivation DerivationMakerFunc(IList<string> parameters, Field field);


        /// <summary>
        /// Built-in makers, matched case-insensitively and used only when TryGetAttributeMaker
        /// declines. TZ with no value becomes "DEFAULT", while FMT or MAPVAL with no value make
        /// nothing, so a bare "FMT" is dropped.
        /// </summary>
        private static readonly ReadOnlyMap<string, AttributeMakerFunc> _attributeMakers =
            new Dictionary<string, AttributeMakerFunc>(StringComparer.OrdinalIgnoreCase)
            {
                { "HIDDEN", (_, f) => SimpleColumnAttributes.Hidden },
                { "HEADER_LEFT", (_, f) => SimpleColumnAttributes.HeaderLeft },
                { "HEADER_RIGHT", (_, f) => SimpleColumnAttributes.HeaderRight },
                { "HEADER_CENTER", (_, f) => SimpleColumnAttributes.HeaderCenter },
                { "HEADER_DATETIME", (_, f) => SimpleColumnAttributes.HeaderDateTime },
                { "LEFT", (_, f) => SimpleColumnAttributes.LeftAlign },
                { "RIGHT", (_, f) => SimpleColumnAttributes.RightAlign },
                { "CENTER", (_, f) => SimpleColumnAttributes.CenterAlign },
                { "TZ", (value, f) => new ColumnAttribute<string>("TZ", value == null ? "DEFAULT" : value.GetCached()) },
                { "HMSRC", (_, f) => SimpleColumnAttributes.HeatMapSource },
                { "FLASH", (_, f) => SimpleColumnAttributes.Flash },
                { "FMT", (value, f) => value == null ? null : new ColumnAttribute<string>("FMT", value.GetCached()) },
                { "MAPVAL", (value, f) => value == null ? null : new ColumnAttribute<string>("MAPVAL", value.GetCached()) }
            }.ToReadOnlyMap();

        protected readonly string _viewSpecName;
        protected readonly ReadOnlyArray<TabularViewColumnRecord> _columnRecords;
        protected readonly ReadOnlyMap<string, TabularViewColumnRecord> _columnsMap;
        protected readonly List<string> _stringsBuffer;
        protected readonly StringBuilder _stringBuilder;
        protected readonly Dictionary<string, TViewColumnSpec> _columnSpecs;

        public TabularViewSpecBuilder([NotNull]ReadOnlyArray<TabularViewColumnRecord> columns, [NotNull]FieldSetId fieldSetId)
        {
            if (columns.IsDefault)
                throw new ArgumentException(@"Missing columns.", nameof(columns));

            if (fieldSetId == null)
                throw new ArgumentNullException(nameof(fieldSetId));

            // Used only in warning text, e.g. the formula symbol for a formula set; any other
            // FieldSetId type throws here.
            _viewSpecName =
                fieldSetId is DefaultFieldSetId v1 ? $"Source: {v1.FidGroup}" :
                    fieldSetId is FormulaFieldSetHub.SetId v2 ? v2.FormulaSymbol :
                        fieldSetId is FidGroupFieldSetHub.SetId v3 ? $"Source: {v3.FidGroup}" :
                            throw new NotSupportedException($"Uknown FieldSetId type: {fieldSetId.GetType().FullName}");
            // Case-insensitive lookup by column name, used by TryGetField so AVERAGE parameters
            // can refer to other columns by name.
            _columnsMap = new ReadOnlyMap<string, TabularViewColumnRecord>(columns, c => c.Name, StringComparer.OrdinalIgnoreCase);
            _stringsBuffer = new List<string>();
            _stringBuilder = new StringBuilder();
            _columnRecords = columns;
            _columnSpecs = new Dictionary<string, TViewColumnSpec>();
        }



        /// <summary>
        /// Builds the view spec: a column spec for each column record that makes one, in the records' order.
        /// </summary>
        public TViewSpec Build()
        {
            foreach (var record in _columnRecords)
            {
                // A name that already holds a spec is not rebuilt. A name whose earlier record
                // failed is tried again with the later record. _columnSpecs is kept between Build
                // calls, so a later Build reuses specs made earlier.
                if (record.Name != null && !_columnSpecs.ContainsKey(record.Name) && TryCreateColumnSpec(record, out var columnSpec))
                    _columnSpecs.Add(record.Name, columnSpec);
            }

            // A name listed twice yields the same spec instance twice; records whose name has no
            // spec are left out.
            return CreateViewSpec(_columnRecords.Select(GetColumnSpec).Where(spec => spec != null).ToReadOnlyArray());
        }

        private bool TryCreateColumnSpec(in TabularViewColumnRecord columnRecord, out TViewColumnSpec columnSpec)
        {
            columnSpec = default;

            // With no field key, only a derivation can make the column, and its maker is called
            // with a null field.
            if (string.IsNullOrEmpty(columnRecord.FieldKey))
            {
                if (string.IsNullOrEmpty(columnRecord.Derivation))
                {
                    Warn($"Invalid column record {columnRecord.Name ?? "<null>"}: has neither FIR nor derivation.");
                    return false;
                }

                var derivation = MakeDerivation(columnRecord.Derivation, null);
                if (derivation != null)
                    return TryCreateColumnSpec(columnRecord, derivation, default(FieldSpec), null, out columnSpec);

                // Reached when the derivation text gave no derivation, so the method falls through
                // to return false.
                WarnAndAssert($"Column record derivation not supported without an underlying data field: {columnRecord.Derivation}");
            }
            else
            {
                // An unresolved field key gives false. If the derivation fails to parse, the
                // column is still built from the field with a null derivation.
                if (TryGetFieldInfo(columnRecord.FieldKey, out var fieldSpec, out var field))
                    return TryCreateColumnSpec(columnRecord, string.IsNullOrEmpty(columnRecord.Derivation) ? null : MakeDerivation(columnRecord.Derivation, field), fieldSpec, field, out columnSpec);
            }

            return false;
        }

        [CanBeNull]
        protected TabularViewDerivation MakeDerivation(string derivationString, Field field)
        {
            // Example: for "AVERAGE(Bid,Ask)", ob is 7, the name is "AVERAGE", cb is 15 and the
            // parameters are "Bid,Ask". Using the last '(' means any earlier parentheses stay in
            // the name.
            var ob = derivationString.LastIndexOf('(');
            if (ob > 0)
            {
                var derivationName = derivationString.Substring(0, ob).NullIfWhiteSpace();
                if (derivationName == null)
                {
                    Warn($"Derivation '{derivationString}' is not in valid format: invalid name.");
                    return null;
                }

                var cb = derivationString.IndexOf(')', ob + 1);
                if (cb > ob)
                {
                    var paramsListStart = ob + 1;
                    var parametersString = derivationString.Substring(paramsListStart, cb - paramsListStart).NullIfWhiteSpace();
                    return TryMakeDerivation(derivationName, parametersString, field);
                }

                // A missing ')' only warns; the name is still tried with no parameters.
                Warn($"Derivation '{derivationString}' is not a valid format: missing closing brace for parameters list.");
                return TryMakeDerivation(derivationName, null, field);
            }

            // With no '(', the whole trimmed text is the name. A leading '(' (ob == 0) gives null.
            if (ob == -1)
            {
                var derivationName = derivationString.Trim().NullIfWhiteSpace();
                return TryMakeDerivation(derivationName, null, field);
            }

            return null;
        }

        protected bool TryCreateColumnSpec(in TabularViewColumnRecord columnRecord, TabularViewDerivation derivation, FieldSpec fieldSpec,
            Field field, out TViewColumnSpec columnSpec)
        {
            // At least one of a field or a derivation is needed for a column to exist.
            if (field == null && derivation == null)
            {
                columnSpec = default;
                return false;
            }

            var columnAttributes = MakeAttributes(columnRecord.Attributes, field);
            columnSpec = MakeColumnSpec(columnRecord, derivation, fieldSpec, field, columnAttributes);
            return columnSpec != null;
        }

        protected abstract TViewSpec CreateViewSpec(ReadOnlyArray<TViewColumnSpec> columns);
        protected abstract TViewColumnSpec MakeColumnSpec(in TabularViewColumnRecord record, TabularViewDerivation derivation,
            FieldSpec fieldSpec, Field field, ColumnAttributeCollection attributes);

        /// <summary>
        /// Used only after the Build loop, which has filled _columnSpecs for every name that could
        /// be built.
        /// </summary>
        private TViewColumnSpec GetColumnSpec(TabularViewColumnRecord rec) =>
            _columnSpecs.TryGetValue(rec.Name, out var spec) ? spec : default;


        #region --- Make derivation ---

        private ColumnAttributeCollection MakeAttributes(string attributesString, Field field)
        {
            // Example: "HIDDEN;FMT:0.00;TZ" splits into three entries in _stringsBuffer; an
            // unknown or malformed entry is skipped without a warning.
            if (!string.IsNullOrEmpty(attributesString) && GetDelimited(attributesString, ATTR_DELIMITER, _stringsBuffer, _stringBuilder))
            {
                var attributes = new List<ColumnAttribute>(_stringsBuffer.Count);
                foreach (var rawAttr in _stringsBuffer)
                {
                    if (!SplitAttributeString(rawAttr, out var attrName, out var attrValue))
                        continue;

                    if (!TryMakeAttribute(attrName, attrValue, field, out var attribute))
                        continue;

                    attributes.Add(attribute);
                }

                // A column with no valid attributes gets the shared EmptyColumnAttributes.Instance
                // rather than a new empty collection.
                if (attributes.Count > 0)
                    return new ColumnAttributeCollection(attributes.ToArray());
            }

            return EmptyColumnAttributes.Instance;
        }

        /// <summary>
        /// "FMT:0.00" gives name "FMT" and value "0.00"; "HIDDEN" gives a name and a null value.
        /// ":x" (colon at 0) and "FMT:" (empty value) give false. Only the first colon splits, so
        /// "FMT:a:b" has the value "a:b".
        /// </summary>
        internal static bool SplitAttributeString(string rawAttr, out string attrName, out string attrValue)
        {
            attrName = attrValue = null;
            if (string.IsNullOrEmpty(rawAttr))
                return false;

            var delim = rawAttr.IndexOf(':');
            if (delim > 0)
            {
                var str = rawAttr.Substring(delim + 1);
                if (str.Length > 0)
                {
                    attrName = rawAttr.Substring(0, delim).NullIfWhiteSpace();
                    attrValue = str;
                }
            }
            else if (delim < 0)
            {
                attrName = rawAttr.NullIfWhiteSpace();
            }

            return attrName != null;
        }

        /// <summary>
        /// With one parameter, AVERAGE pairs the column's own field with the field of the named
        /// column. With two parameters, both are column names. Any other count warns and returns
        /// null.
        /// </summary>
        protected CommonDerivations.Average MakeAverageDerivation([NotNull] IList<string> parameters,
            [CanBeNull] Field field)
        {
            CommonDerivations.Average FromFields(Field first, Field second)
            {
                // Averaging a field with itself is refused.
                if (first == second)
                {
                    Warn($"ViewSpec ({_viewSpecName}): AVERAGE derivation cannot be defined for the same two underyling data fields ({first?.ToString() ?? "<null>"})");
                    return null;
                }

                return new CommonDerivations.Average(first, second);
            }

            // A null list, or one parameter with no column field or a failed lookup, leaves the
            // switch and reaches the generic warning.
            switch (parameters?.Count)
            {
                case 1 when field != null && TryGetSecondField(parameters[0], out var secondField):
                    return FromFields(field, secondField);

                case 2:
                    // In the two-parameter form the column's own field is ignored; it only causes
                    // a warning.
                    if (field != null)
                        Warn($"ViewSpec ({_viewSpecName}): Columns FID should be empty if AVERAGE derivation is with both parameters");

                    if (TryGetSecondField(parameters[0], out var f1) && TryGetSecondField(parameters[1], out var f2))
                        return FromFields(f1, f2);

                    return null;
            }

            Warn($"{_viewSpecName}: Failed to create Average derivation");
            return null;
        }

        internal const char DERIVATION_DELIMITER = ',';
        internal const char ATTR_DELIMITER = ';';

        [CanBeNull]
        protected virtual TabularViewDerivation TryMakeDerivation(string name, string parameters, [CanBeNull] Field field)
        {
            // With no parameter text the buffer is emptied, so a maker gets an empty list rather
            // than the previous parse's leftovers.
            if (parameters == null)
                _stringsBuffer.Clear();
            // An empty name returns null. So does parameter text that splits into no items,
            // because GetDelimited then returns false.
            if (!string.IsNullOrEmpty(name) && (parameters == null || GetDelimited(parameters, DERIVATION_DELIMITER, _stringsBuffer, _stringBuilder)))
            {
                // Subclass makers are tried first, then GetDerivationMaker.
                var maker = TryGetDerivationMaker(name, out var makerMaker) ? makerMaker : GetDerivationMaker(name);
                if (maker != null)
                    return maker(_stringsBuffer, field);
            }

            return null;
        }

        /// <summary>
        /// Tries to find a field by name among the request's columns, and return FID that is specified for the column.
        /// </summary>
        /// <param name="columnName">Name of the column for which FID is requested.</param>
        /// <param name="field">The retrieved field or null.</param>
        /// <returns><b>True</b> if a field was found by the given <paramref name="columnName"/>, and the column has a FID
        /// specified, or <b>false</b> otherwise.</returns>
        protected bool TryGetField(string columnName, out Field field)
        {
            // A column that exists but has no FieldKey counts as not found.
            if (columnName != null && _columnsMap.TryGetValue(columnName, out var columnRecord) && columnRecord.FieldKey != null)
            {
                return TryGetFieldInfo(columnRecord.FieldKey, out var _, out field);
            }

            field = null;
            return false;
        }

        /// <summary>
        /// Returns nothing here, so without an override every record with a field key fails and
        /// only derivation-only columns can be built.
        /// </summary>
        protected virtual bool TryGetFieldInfo(string fieldKey, out FieldSpec spec, out Field field)
        {
            spec = default;
            field = null;
            return false;
        }

        protected bool TryMakeAttribute(string attributeName, string attributeValue, Field field, out ColumnAttribute attribute)
        {
            // Subclass makers take precedence, so a subclass can redefine a built-in name such as
            // "FMT". A maker returning null counts as a failure.
            if (TryGetAttributeMaker(attributeName, out var maker) || _attributeMakers.TryGetValue(attributeName, out maker))
            {
                attribute = maker(attributeValue, field);
                return attribute != null;
            }

            attribute = null;
            return false;
        }

        protected virtual bool TryGetDerivationMaker(string name, out DerivationMakerFunc maker)
        {
            maker = null;
            return false;
        }

        protected virtual bool TryGetAttributeMaker(string name, out AttributeMakerFunc maker)
        {
            maker = null;
            return false;
        }

        protected DerivationMakerFunc GetDerivationMaker(string name) =>
            null;

        #endregion

        private bool TryGetSecondField(string fieldName, out Field field)
        {
            if (!TryGetField(fieldName, out field))
            {
                Warn($"ViewSpec ({_viewSpecName}): AVERAGE parameter - underlying FID for column '{fieldName}' was not found.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits str on delimiter into buffer using CsvParser; returns false when the split fails
        /// or produces no items.
        /// </summary>
        protected static bool GetDelimited(string str, char delimiter, List<string> buffer, StringBuilder sb)
        {
            using (var reader = new StringReader(str))
            {
                return CsvParser.SplitCsvLine(reader, buffer, sb, delimiter, false, true) && buffer.Count > 0;
            }
        }

        protected static void Warn(string msg) => TraceExt.TraceWarning("ViewSpecBuilder", msg);
        protected static void WarnAndAssert(string msg) => TraceExt.TraceWarning("ViewSpecBuilder", msg);
    }
}
