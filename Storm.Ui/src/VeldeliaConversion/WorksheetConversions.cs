/*
 * Holds the conversions for one named worksheet and exposes them as a read-only observable view of
 * a private list that only this class changes.
 */
using QuadeRex.Diagnostics;
using System.Collections.ObjectModel;
using System.Linq;

namespace Storm.Ui.VeldeliaConversion
{
    public class WorksheetConversions
    {
        private readonly ObservableCollection<ConversionInfo> _conversions;

        public WorksheetConversions(string sheetName)
        {
            ExceptionHelpers.ThrowIfNull(sheetName, nameof(sheetName));
            _conversions = new ObservableCollection<ConversionInfo>();
            SheetName = sheetName;
            Conversions = new ReadOnlyObservableCollection<ConversionInfo>(_conversions);
        }

        public string SheetName { get; }
        public ReadOnlyObservableCollection<ConversionInfo> Conversions { get; }

        public void ClearConversions() => _conversions.Clear();
        public void AddConversion(ConversionInfo info)
        {
            ExceptionHelpers.ThrowIfNull(info, nameof(info));

            // The string comparison is ordinal and case-sensitive, so a name that differs only in
            // casing is rejected.
            if (info.WorkSheet != SheetName)
            {
                ExceptionHelpers.ThrowArgument($"Trying to add conversion for a different sheet {info.WorkSheet} to sheet {SheetName}");
            }

            // A linear scan keeps at most one conversion per Row and Column pair; a second entry
            // at the same cell throws instead of replacing the first.
            if (_conversions.Any(c => c.Row == info.Row && c.Column == info.Column))
            {
                ExceptionHelpers.ThrowArgument($"Conversion at {info.Row} x {info.Column} is already added.");
            }

                _conversions.Add(info);
        }
    }
}
