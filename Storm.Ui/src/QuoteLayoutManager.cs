/*
 * Supplies the worksheet-specific parts of the shared quote layout: the reference mapper, how each
 * field is classified, number formats and time-zone wrapping of time formulas. Field formats are
 * looked up through a FieldFormatter built from the full field map. The target Excel range is used
 * to read the formatting already on the sheet. In these callbacks, i indexes the selected fields
 * and j the selected symbols.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Ellevo.Data;
using QuadeRex.Collections;
using Storm.Layout;
using static Storm.Layout.AbstractQuoteLayoutManager;

namespace Storm.Ui
{
    public class QuoteLayoutManager : AbstractQuoteLayoutManager
    {
        private readonly FieldFormatter _formatter;
        /// <summary>
        /// The Excel range for the layout's position; its Parent supplies the sheet cells whose
        /// existing formats FormatRow reads.
        /// </summary>
        private readonly global::Microsoft.Office.Interop.Excel.Range _cell;

        public QuoteLayoutManager(
            IInsertQuoteOptions preferences,
            IEnumerable<ISelectedSymbol> symbols,
            IEnumerable<string> fields,
            Dictionary<string, FieldSpec> allFields,
            string description,
            bool ignoreErrors,
            global::Microsoft.Office.Interop.Excel.Range cell
        )
            : base(preferences, symbols, fields, description, ignoreErrors)
        {
            _formatter = new FieldFormatter(allFields.ToReadOnlyMap());
            _cell = cell;
        }

        protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();

        protected override QuoteFieldType GetQuoteFieldType(string field)
        {
            // Option field names are matched both as given and with spaces removed, so "A B" also
            // matches a listed "AB".
            string? RemoveSpaces(string? str) => str?.Replace(" ", "");

            if (field == "Symbol")
            {
                return QuoteFieldType.Single;
            }

            if (OptionChainFields.OptionFields.Contains(field) ||
                OptionChainFields.OptionFields.Contains(RemoveSpaces(field)))
            {
                return QuoteFieldType.Option;
            }

            return QuoteFieldType.Single;
        }

        protected override void FormatRow(int i, int j, Row row, Point offsetCell)
        {
            // Excel's Cells indexer is 1-based, so the zero-based offset is shifted by one in both
            // directions.
            dynamic targetCell = _cell.Parent.Cells[offsetCell.X + 1, offsetCell.Y + 1];
            var fieldFormat = _formatter.GetFieldFormat(SelectedFields[i]);
            var numberFormat = Utilities.GetFieldNumberFormat(fieldFormat, SelectedSymbols[j].SelectedPrecision);
            // Option fields use the options analytics precision in place of the symbol's own
            // precision.
            if (this.GetQuoteFieldType(SelectedFields[i]) == QuoteFieldType.Option)
            {
                numberFormat = Utilities.GetFieldNumberFormat(fieldFormat, Preferences.OptionsAnalyticsPrecision);
            }

            // A DateTime field keeps a custom format already on the target cell when
            // KeepExistingFormatting is set. A "General" cell still gets the computed format.
            if ((fieldFormat == CellFormat.DateTime) && (targetCell.NumberFormat != "General") && Preferences.KeepExistingFormatting)
            {
                row.Format.NumberFormat = (string)targetCell.NumberFormat;
            }
            else
            {
                row.Format.NumberFormat = numberFormat;
            }
        }

        protected override IEnumerable<WithValue> RemoveIfOldVersion(
            IEnumerable<WithValue> parameters,
            string field
        )
        {
            // Parameters pass through unchanged for every field.
            return parameters;
        }

        protected override GenericFormula ModifyIfTime(int i, int j, GenericFormula formula)
        {
            var result = formula;
            // Non-time fields and TimeZoneDisplay values other than Local and Publisher return the
            // formula unchanged.
            if (_formatter.GetFieldFormat(SelectedFields[i]) == CellFormat.Time)
            {
                switch (Preferences.TimeZoneDisplay)
                {
                    case TimeZoneDisplay.Local:
                        result = new GenericFormula("GvLocal") { formula, PrimitiveValue.From(true) };
                        break;
                    case TimeZoneDisplay.Publisher:
                        // The symbol reference uses a relative column and absolute row, as
                        // translated by the mapper.
                        result = new GenericFormula("GvPublisher")
                        {
                            new CellReference(Symbols[j], this.Mapper.Type(ReferenceType.RelativeColumnAbsoluteRow)),
                            formula,
                            PrimitiveValue.From(true)
                        };
                        break;
                }
            }


            return result;
        }

    }
}
