using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using QuadeRex.Collections;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Converter als eine kleine Helferlein-Klasse, die es uns ermoeglichen eine
    /// vorgegebene, verbindliche Berechungsmethode/Funktion im -xaml dynamisch steuern zu koennen.
    /// -wird verwendet, um aus einer Menge von SymbolProperties an die richtigen Spaltenbezeichner zu gelangen,
    /// -im vorliegenden Beispiel wird die Spaltenueberschrift aus dem Schluessel entnommen.
    /// </summary>
    public sealed class SymbolPropertiesColumnConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value);
        }

        public static IEnumerable<DataGridTextColumn> Convert(object value)
        {
            if (value is IEnumerable<SymbolProperties> props)
            {
                var distinctProps = GetUniqueProperties(props);
                return distinctProps.Select(MakeColumn);
            }

            return Enumerable.Empty<DataGridTextColumn>();
        }

        private static DataGridTextColumn MakeColumn(string propertyName)
        {
            var column = new DataGridTextColumn
            {
                Binding = new System.Windows.Data.Binding($"[{propertyName}]"),
                Header = propertyName
            };

            return column;
        }

        private static IEnumerable<string> GetUniqueProperties(IEnumerable<SymbolProperties> props)
        {
            var distinctProps = new HashSet<string>();

            foreach (var symbolProperty in props)
            {
                symbolProperty.Keys.Iter(s => distinctProps.Add(s));
            }

            return distinctProps;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
