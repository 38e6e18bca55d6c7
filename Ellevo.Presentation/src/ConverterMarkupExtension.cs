using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Ellevo.Presentation
{
    /// <summary>
    /// A value converter that XAML can use as a markup extension; every use shares one instance of <typeparamref name="T"/>.
    /// </summary>
    public abstract class ConverterMarkupExtension<T> : MarkupExtension, IValueConverter where T : class, new()
    {
        private static T __instance;

        public override object ProvideValue(IServiceProvider serviceProvider) => __instance ?? (__instance = new T());

        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}
