/*
 * Replaces names wrapped in percent signs with values from one process-wide dictionary, for use in
 * WPF bindings. SetValues fills the dictionary and then raises an all-properties change
 * notification on the single shared instance. Bindings made by GetBinding target that instance's
 * Source property and use the same instance as converter, so the notification makes WPF run
 * Convert again with the template as parameter. GetStatic looks up one name directly, without
 * parsing a template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;
using QuadeRex;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class BrandingInfoProvider : IValueConverter, INotifyPropertyChanged
    {
        private BrandingInfoProvider()
        {
        }

        /// <summary>
        /// A later pair overwrites an earlier one with the same key, and keys missing from values
        /// keep their old entries. The notification is raised once, after every pair is stored.
        /// </summary>
        public static void SetValues(IEnumerable<KeyValuePair<string, string>> values)
        {
            foreach (var pair in values)
            {
                _values[pair.Key] = pair.Value;
            }

            Instance.NotifyChanges();
        }

        private void NotifyChanges()
        {
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        /// <summary>
        /// Treats format as a whole key, not as a template, so no percent signs are parsed. A null
        /// or unknown key gives null.
        /// </summary>
        internal static string? GetStatic(string format)
        {
            if (format is not null && _values.TryGetValue(format, out var expanded))
            {
                return expanded;
            }

            return null;
        }

        internal static Binding GetBinding(string format)
        {
            // The bound value itself is never read by Convert; the binding exists so that
            // SetValues' notification re-runs the conversion.
            return new Binding(nameof(Source))
            {
                Mode = BindingMode.OneWay,
                Source = Instance,
                Converter = Instance,
                ConverterParameter = format
            };
        }

        static BrandingInfoProvider Instance { get; } = new BrandingInfoProvider();

        private static readonly Dictionary<string, string> _values =
            new Dictionary<string, string>();

        public object? Source { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        #region IValueConverter Members

        /// <summary>
        /// Text outside percent pairs is copied as it is, and each name between a pair is replaced
        /// by its value. A name missing from the dictionary is dropped along with its percent
        /// signs. For example, with AppName mapped to Foo, "About %AppName%." gives "About Foo.". A
        /// parameter that is not a string gives UnsetValue.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (parameter is string format)
            {
                var inPattern = false;
                var lastPoint = -1;
                var result = new StringBuilder();
                var formatArray = format.ToCharArray();

                for (var i = 0; i < formatArray.Length; i++)
                {
                    var c = formatArray[i];
                    if (c != '%')
                        continue;

                    if (inPattern)
                    {
                        var symbol = format.Substring(lastPoint + 1, i - lastPoint - 1);

                        if (_values.TryGetValue(symbol, out var expanded))
                        {
                            result.Append(expanded);
                        }
                    }
                    else if (i > lastPoint + 1)
                    {
                        result.Append(formatArray, lastPoint + 1, i - lastPoint - 1);
                    }

                    lastPoint = i;
                    inPattern = !inPattern;
                }

                // Copies the text after the last percent sign. An unmatched final percent sign is
                // itself dropped, so "50%" yields "50".
                result.Append(formatArray, lastPoint + 1, format.Length - lastPoint - 1);

                return result.ToString();
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
