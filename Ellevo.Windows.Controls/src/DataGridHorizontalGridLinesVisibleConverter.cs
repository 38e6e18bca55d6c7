/*
 * Converts a grid-lines setting into a boxed bool that is true when horizontal lines are drawn, so
 * bindings can show or hide row separators. Converting back is not supported and throws.
 */
namespace Ellevo.Windows.Controls
{
    using System;
    using System.Globalization;
    using System.Windows.Controls;
    using JetBrains.Annotations;
    using Ellevo.Presentation;

    public sealed class DataGridHorizontalGridLinesVisibleConverter : ConverterMarkupExtension<DataGridHorizontalGridLinesVisibleConverter>
    {
        [NotNull]
        [PublicAPI]
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws here because the unboxing cast has no null case.
            var gridLineVisibility = (DataGridGridLinesVisibility) value;
            // All and Horizontal give true; None and Vertical give false.
            return gridLineVisibility == DataGridGridLinesVisibility.All || gridLineVisibility == DataGridGridLinesVisibility.Horizontal;
        }

        [NotNull]
        [PublicAPI]
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
