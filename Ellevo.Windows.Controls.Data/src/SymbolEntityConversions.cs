/*
 * Converts symbol entities to and from WPF DataObject instances, and turns single text entries
 * into entities. ToDataObject stores the entities as a SymbolEntityCollection and can add the text
 * of the Subscribable ones as Text and CSV data. GetCollectionFromDataObject reads them back in
 * this order: a SymbolChain (if allowed), then a typed collection, then CSV or Text split into
 * names that FromText parses one by one. IsCompatibleDataObject checks the same formats before a
 * read. Failures are traced and return null instead of throwing; the only exception is a null
 * argument to ToDataObject.
 */
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace Ellevo.Windows.Controls.Data
{
    public static class SymbolEntityConversions
    {
        private static readonly SymbolEntityCollection EmptySymbolEntityCollection = new SymbolEntityCollection(EmptyEnumerable<SymbolEntity>.Instance);

        /// <summary>
        /// CSV is split only at line breaks, so a comma inside a line stays part of one name. Plain
        /// text is also split at commas and semicolons; for example "A, B;C" gives "A", " B" and
        /// "C".
        /// </summary>
        private static readonly string[] NewLineSeparators = new[] { Environment.NewLine, "\r\n", "\n\r", "\n" };
        private static readonly string[] TextSeparators = new[] { ",", ";", Environment.NewLine, "\r\n", "\n\r", "\n" };




        /// <summary>The visibility that the entity's <see cref="FormulaVisibility"/> parameter gives the formula it names; null without one.</summary>
        public static UserDefinedFormulaVisibility? GetFormulaVisibility(this SymbolEntity entity)
        {
            // Entities without parameters give null here. If there are several FormulaVisibility
            // parameters, only the first one counts.
            var parameter = (entity as ParametrizedSymbolEntity)?.OfType<FormulaVisibility>().FirstOrDefault();
            // A value that does not parse as the enum also gives null.
            return parameter != null && Enum.TryParse(parameter.Value, out UserDefinedFormulaVisibility visibility) ? visibility : null;
        }

        public static SymbolEntity FromText(string text)
        {
            // Null or empty input gives no entity, and GetFromSymbolNames relies on that to drop
            // the entry.
            if (string.IsNullOrEmpty(text))
                return null;

            if (GroupEntity.HasGroupPrefix(text))
            {
                // Removes as many leading characters as the one-space literal has, which is one.
                // If nothing is left after that, the result is null rather than an unnamed group.
                text = text.Substring(" ".Length);
                if (!string.IsNullOrEmpty(text))
                    return new GroupEntity(text);
                else
                    return null;
            }

            // Formulas are kept untrimmed. Only the single-symbol case below trims, so " B"
            // becomes "B".
            if (FormulaEntity.IsFormula(text))
                return new FormulaEntity(text);

            return new SingleSymbolEntity(text.Trim());
        }

        public static DataObject ToDataObject(IEnumerable<SymbolEntity> entities, bool allowText = false, bool allowCsv = false)
        {
            if (entities == null)
                throw new ArgumentNullException(nameof(entities));

            // If entities is empty, the result is null rather than an empty DataObject.
            SymbolEntityCollection result = new SymbolEntityCollection(entities);
            if (result.Count > 0)
            {
                DataObject resultDo = null;
                try
                {
                    resultDo = new DataObject(typeof(SymbolEntityCollection), result);
                }
                catch (Exception ex)
                {
                    TraceExt.TraceWarning("SymbolEntity to DataObject", "An exception occured while creating a DataObject from SymbolEntityCollection:\n" + ex.ToString());
                    return null;
                }

                // The text comes only from Subscribable entities, and Text and CSV get the same
                // string. If none of the entities is Subscribable, only the typed format is set.
                if (allowText || allowCsv)
                {
                    StringBuilder text = new StringBuilder();
                    foreach (var se in entities.Where(se => se is Subscribable))
                    {
                        // A line break goes only between entries, because AppendLineIf is skipped
                        // for the first one.
                        text.AppendLineIf(text.Length > 0).Append(se.ToString());
                    }

                    if (text.Length > 0)
                    {
                        string textContent = text.ToString();
                        try
                        {
                            if (allowText)
                                resultDo.SetData(DataFormats.Text, textContent);

                            if (allowCsv)
                                resultDo.SetData(DataFormats.CommaSeparatedValue, textContent);
                        }
                        catch (Exception ex)
                        {
                            TraceExt.TraceWarning("SymbolEntity to DataObject", "An exception occured while adding text/CSV data to DataObject:\n" + ex.ToString());
                            // A failure here throws away the whole object, including the typed
                            // data that was already stored.
                            return null;
                        }
                    }
                }
                return resultDo;
            }
            else
                return null;
        }

        public static bool IsCompatibleDataObject(IDataObject data, bool allowSymbolChain = false)
        {
            if (data != null)
            {
                // The Text/CSV check means a caller may still get null from
                // GetCollectionFromDataObject if that text yields no names.
                return data.HasData<SymbolEntityCollection>() ||
                       (allowSymbolChain && data.HasData<SymbolChain>()) ||
                       (data.HasDataFormat(DataFormats.Text, DataFormats.CommaSeparatedValue));
            }
            else
                return false;
        }

        public static SymbolEntityCollection GetCollectionFromDataObject(IDataObject data, bool allowSymbolChain = false)
        {
            try
            {
                if (allowSymbolChain)
                {
                    // A chain is turned into a one-item collection that holds only its Underlier.
                    var symbolChain = data.TryGetData<SymbolChain>();
                    if (symbolChain != null)
                        return new SymbolEntityCollection(new SymbolEntity[] { symbolChain.Underlier });
                }

                var collection = data.TryGetData<SymbolEntityCollection>();
                if (collection != null)
                    return collection;

                string[] symbolNames = null;
                // CSV takes priority over Text when both are present, so the Text data is then
                // ignored.
                if (data.HasDataFormat(DataFormats.CommaSeparatedValue))
                {
                    string text = data.GetData(DataFormats.CommaSeparatedValue) as string;
                    if (!string.IsNullOrEmpty(text))
                        symbolNames = text.Split(NewLineSeparators, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (data.HasDataFormat(DataFormats.Text))
                {
                    string text = data.GetData(DataFormats.Text) as string;
                    if (!string.IsNullOrEmpty(text))
                        symbolNames = text.Split(TextSeparators, StringSplitOptions.RemoveEmptyEntries);
                }

                return SymbolEntityConversions.GetFromSymbolNames(symbolNames);
            }
            catch (Exception ex)
            {
                // Any exception during the read, including from GetFromSymbolNames, is traced and
                // turned into null.
                TraceExt.TraceError(nameof(SymbolEntityConversions), "An error occurred while interpreting IDataObject: " + ex.Message, ex.ToString());
                return null;
            }
        }

        private static SymbolEntityCollection GetFromSymbolNames(string[] symbolNames)
        {
            // Null means no CSV/Text data was found or the text was empty.
            if ((symbolNames == null) || (symbolNames.Length == 0))
                return null;

            // Entries for which FromText gives null are dropped, for example a group prefix with
            // no name after it.
            var resultEntities = symbolNames
                                    .Select(name => new { name, entity = FromText(name) })
                                    .Where(a => a.entity != null)
                                    .Select(a => a.entity);

            var result = new SymbolEntityCollection(resultEntities);
            // If nothing survives, the result is null, never an empty collection.
            return (result.Count > 0) ? result : null;
        }
    }
}
