namespace Ellevo.Windows.Controls
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using JetBrains.Annotations;

    /// <summary>
    /// This converter isn't a very pretty way of identifying that we are dealing with the Placeholder record of a
    /// virtualized DataGrid_TDD.  However climbing into the internals of the DataGrid to get at the object to compare with
    /// is going to be virtually impossible.  For now, this will work...unless someone calls a Property
    /// "{catname}NewItemPlaceholder".
    /// </summary>
    public sealed class IsPlaceholderRowConverter : IValueConverter
    {
        // The object we determined is the NewItemPlaceholder object so we only have to check "slowly" once.
        private object _placeholderObj;

        /// <summary>
        /// Returns whether the value (assumed to be DataContext of a UI element) refers to anything that looks like a
        /// "NewItemPlaceholder" object.
        /// </summary>
        [PublicAPI]
        public bool Convert(object value)
        {
            if (value is FrameworkElement frameworkElement)
            {
                value = frameworkElement.DataContext;
            }

            if (value == null) { return false; }

            if (CollectionView.NewItemPlaceholder == value) { return true; }

            if (_placeholderObj == null && value != null && value.ToString().EndsWith("NewItemPlaceholder}", StringComparison.Ordinal))
            {
                _placeholderObj = value;

                return true;
            }

            return _placeholderObj == value;
        }

        /// <summary>
        /// Returns whether the value (assumed to be DataContext of a UI element) refers to anything that looks like a
        /// "NewItemPlaceholder" object.
        /// </summary>
        [PublicAPI]
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) { return Convert(value); }

        [PublicAPI]
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }
}
