/*
 * Three WPF binding converters turn bound values into a double. MaxConverter returns the larger of
 * the value and the converter parameter. AdditionConverter adds up the multi-binding values, and
 * SubtractionConverter subtracts the later values from the first. Each one accepts only a double
 * target type and reads every input through ConverterHelpers.TryGetDouble, skipping inputs for
 * which that returns null. None of them converts back.
 */
namespace Ellevo.Presentation {
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using QuadeRex.Diagnostics;
    public class MaxConverter: IValueConverter {
	    public static MaxConverter Default { get; } = new MaxConverter();

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if(targetType != typeof(double))
				ExceptionHelpers.ThrowInvalidOperation("Target must be double");
			var v0 = ConverterHelpers.TryGetDouble(value);
			if(v0!=null) {
				var v1 = ConverterHelpers.TryGetDouble(parameter);
				// The parameter is optional. With value 3 and parameter 5 the result is 5. With no
				// numeric parameter the value itself, 3, is returned.
				return v1 != null
					? (v0.Value > v1.Value ? v0.Value : v1.Value)
					: v0.Value;
			}
			// A value that does not convert to a number gives null, whatever the parameter is.
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			ExceptionHelpers.ThrowNotImplemented();
			return null;
		}
	}
	public class AdditionConverter: IMultiValueConverter {
		public static IMultiValueConverter Default { get; } = new AdditionConverter();
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
			if(targetType != typeof(double))
				ExceptionHelpers.ThrowInvalidOperation("Target must be double");
			// val stays null until the first numeric input, so inputs with no numbers give null
			// rather than 0. The inputs 2, a non-numeric object and 3 give 5.
			double? val = null;
			for(int i = 0; i < values.Length; i++) {
				var dval = ConverterHelpers.TryGetDouble(values[i]);
				if(dval != null) {
					if(val != null)
						val = val.Value + dval.Value;
					else
						val = dval;
				}
			}
			return val;
		}
		object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
			ExceptionHelpers.ThrowNotSupported();
			return null;
		}
	}
	public class SubtractionConverter: IMultiValueConverter {
		public static IMultiValueConverter Default { get; } = new SubtractionConverter();
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
			if(targetType != typeof(double))
				ExceptionHelpers.ThrowInvalidOperation("Target must be double");
			double? val = null;
			for(int i = 0; i < values.Length; i++) {
				var value = values[i];
				// An unset first value stops the loop while val is still null, so the result is
				// UnsetValue. Later unset values are skipped: 10, 3, unset, 2 gives 5.
				if(value == DependencyProperty.UnsetValue) {
					if(i == 0)
						break;
					continue;
				}
				var dval = ConverterHelpers.TryGetDouble(values[i]);
				// The first numeric value becomes the starting amount and each later one is
				// subtracted from it.
				if(dval != null) {
					if(val != null)
						val = val.Value - dval;
					else
						val = dval;
				}
			}
			if(val!=null)
				return val.Value;
			// Returning UnsetValue makes WPF use the binding's fallback value instead of a number.
			return DependencyProperty.UnsetValue;
		}
		object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
			ExceptionHelpers.ThrowNotSupported();
			return null;
		}
	}
}
