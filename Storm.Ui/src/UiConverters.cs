/*
 * Provides WPF binding converters as static properties. They convert between DateTime and the
 * curve date types, from an Excel Range to its address or row and column counts, and from UTC to
 * local time. Others turn TimeSpan and FieldValueType into display text, map an AggregationType to
 * its allowed fill methods, and decide whether a frequency changes date options. Each one checks
 * the input's runtime type and returns DependencyProperty.UnsetValue on a mismatch, so the binding
 * uses its fallback value. All are one-way, and ConvertBack throws NotImplementedException.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Layout;

namespace Storm.Ui
{
	public static class UiConverters
	{
		public static IValueConverter/*<CurveDate, DateTime>*/ CurveDateToDate { get; } = new CurveDateToDateConverter();
		public static IValueConverter DateToCurveDate { get; } = new DateToCurveDateConverter();


		// BEWARE: We should use copies of values (Excel.Range at least), otherwise COM object will be leaked
		public static IValueConverter RangeAddress { get; } = new OneWayRangeConverter((r, p) => r.Address[false, false]);
		public static IValueConverter RangeRowsCount { get; } = new OneWayRangeConverter((r, p) => r.Rows.Count);
		public static IValueConverter RangeColumnsCount { get; } = new OneWayRangeConverter((r, p) => r.Columns.Count);

		/// <summary>
		/// DateTime.ToLocalTime treats an Unspecified kind as UTC and leaves a value whose kind is
		/// already Local unchanged.
		/// </summary>
		public static IValueConverter/*<DateTime, DateTime>*/ UtcToLocalDateTime { get; } = new DateTimeConverter(dt => dt.ToLocalTime());

		public static IValueConverter/*<TimeSpan, String>*/ TimeSpanDisplayText { get; } = new TimeSpanDisplayTextConverter();

		/// <summary>
		/// Unlike the other properties, this getter builds a new converter on every access.
		/// </summary>
		public static IValueConverter/*<AggregationType, object[]>*/ AvailableDataFillMethodsConverter => new DataFillingMethodsConverter();

		public static IValueConverter/*<FieldValueType, String>*/ FieldSpecDisplayName { get; } = new FieldSpecDisplayNameConverter();

		/// <param name="values">[DateOptionsControl, VeldeliaSymbolFrequency]</param>
		public static IMultiValueConverter/*p -> p|null */ ParameterIfFrequencyCanChangeDateOptions { get; } = new ParameterIfFrequencyCanChangeDateOptionsConverter();

		/// <param name="values">[DateOptionsControl, VeldeliaSymbolFrequency]</param>
		private sealed class ParameterIfFrequencyCanChangeDateOptionsConverter : IMultiValueConverter
		{
			/// <summary>
			/// Returns the ConverterParameter when the control reports any change description for
			/// the frequency, and null when it reports none. Fewer than two values or values of the
			/// wrong types give UnsetValue.
			/// </summary>
			public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (values.Length < 2 ||
					!(values[0] is DateOptionsControl dateOptionsControl) ||
					!(values[1] is VeldeliaSymbolFrequency symbolFrequency))
					return DependencyProperty.UnsetValue;

				var changeDescriptions = dateOptionsControl.GetChangeDescriptions(symbolFrequency);

				return changeDescriptions.Any() ? parameter : null;
			}

			public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
		}

		private sealed class FieldSpecDisplayNameConverter : IValueConverter
		{
			/// <summary>
			/// Maps each listed FieldValueType to display text. None gives an empty string, and any
			/// unlisted value falls back to the enum member's name.
			/// </summary>
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (!(value is FieldValueType))
					return DependencyProperty.UnsetValue;

				var vType = (FieldValueType)value;

				switch (vType)
				{
					case FieldValueType.Quantity:	return "Quantity";
					case FieldValueType.String:		return "Text";
					case FieldValueType.Boolean:		return "Bool";
					case FieldValueType.Int16:		return "Small integer";
					case FieldValueType.Int32:	return "Integer";
					case FieldValueType.UInt32:		return "Unsigned integer";
					case FieldValueType.Int64:		return "Big integer";
					case FieldValueType.Decimal:		return "Big decimal";
					case FieldValueType.Double:	return "Decimal";
					case FieldValueType.Date:		return "Date";
					case FieldValueType.TimeOfDay:		return "Time of day";
					case FieldValueType.DateTime:	return "Date and time";
					case FieldValueType.MonthAndYearLabel: return "Year and month";
					case FieldValueType.None:		return string.Empty;
					default:
						return vType.ToString();
				}
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
				=> throw new NotImplementedException();
		}

		/// <param name="value">DateTime</param>
		/// <returns>ExactDate</returns>
		private sealed class DateToCurveDateConverter : IValueConverter
		{
			/// <summary>
			/// Wraps the DateTime unchanged in an ExactDate; any other input, including null, gives
			/// UnsetValue.
			/// </summary>
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (!(value is DateTime))
					return DependencyProperty.UnsetValue;

				var dt = (DateTime)value;

				return new ExactDate() { Date = dt };
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
		}

		/// <param name="value">ExactDate or CellReferenceDate</param>
		/// <returns>DateTime</returns>
		private sealed class CurveDateToDateConverter : IValueConverter
		{
			/// <summary>
			/// ExactDate is tested before CellReferenceDate. Either way only the Date is returned,
			/// and any other input gives UnsetValue.
			/// </summary>
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
				=> (value is ExactDate ed)
					? ed.Date
					: (value is CellReferenceDate crd)
						? crd.Date
						: DependencyProperty.UnsetValue;

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
		}

		/// <summary>
		/// Only converts a given Excel.Range
		/// </summary>
		private class OneWayRangeConverter : IValueConverter
		{
			private readonly Func<Range, object/*parameter*/, object> _transformer;

			/// <summary>
			/// A null transformer is reported through ExceptionHelpers.ThrowArgumentNull at
			/// construction; Convert calls the transformer without a further check.
			/// </summary>
			public OneWayRangeConverter(Func<Range, object/*parameter*/, object> transformer)
			{
				if (transformer == null) ExceptionHelpers.ThrowArgumentNull(nameof(transformer));

				_transformer = transformer;
			}

			/// <summary>
			/// Only a Range reaches the transformer, together with the binding's
			/// ConverterParameter. For RangeAddress, Address[false, false] yields a relative A1
			/// address without dollar signs, such as B2:D5.
			/// </summary>
			public object Convert(object value, Type targetType, object parameter,
					System.Globalization.CultureInfo culture)
			{
				if (value is Range rng)
					return _transformer(rng, parameter);

				return DependencyProperty.UnsetValue;
			}

			public object ConvertBack(object value, Type targetType, object parameter,
					System.Globalization.CultureInfo culture)
				=> ConvertBack(value, parameter);

			/// <summary>
			/// Both ConvertBack overloads end here. A subclass can override this, but the three
			/// instances above use the base version and throw.
			/// </summary>
			protected virtual object ConvertBack(object value, object parameter) => throw new NotImplementedException();
		}

		/// <param name="value">DateTime to dtransform</param>
		/// <returns>DateTime</returns>
		private sealed class DateTimeConverter : IValueConverter
		{
			private readonly Func<DateTime, DateTime> _transformer;

			public DateTimeConverter(Func<DateTime, DateTime> transformer)
			{
				_transformer = transformer;
			}

			/// <summary>
			/// Applies the transformer to any DateTime whatever its Kind; UtcToLocalDateTime is the
			/// only instance built here.
			/// </summary>
			public object Convert(object value, Type targetType, object parameter,
					System.Globalization.CultureInfo culture)
			{
				if (!(value is DateTime))
					return DependencyProperty.UnsetValue;

				var utcDateTime = (DateTime)value;

				return _transformer(utcDateTime);
			}

			public object ConvertBack(object value, Type targetType, object parameter,
					System.Globalization.CultureInfo culture)
				=> throw new NotImplementedException();
		}

		private sealed class TimeSpanDisplayTextConverter : IValueConverter
		{
			/// <summary>
			/// One hour or more shows whole total hours, so 26 h 5 min 3 s becomes 26:05:03. From
			/// one minute up it uses m:ss, so 2 min 5 s becomes 2:05. Below a minute it shows
			/// seconds with up to two decimals in the current culture, so 1.5 s becomes "1.5 s". A
			/// negative span fails both comparisons and takes the seconds form, so -90 s becomes
			/// "-90 s".
			/// </summary>
			public object Convert(object value, Type targetType, object parameter,
				System.Globalization.CultureInfo culture)
			{
				if (!(value is TimeSpan))
					return DependencyProperty.UnsetValue;

				var ts = (TimeSpan)value;

				if (ts.TotalHours >= 1)
					return $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}";

				if (ts.TotalMinutes >= 1)
					return ts.ToString(@"%m\:ss");

				return ts.TotalSeconds.ToString("0.## s");
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
				=> throw new NotImplementedException();
		}

		private sealed class DataFillingMethodsConverter : IValueConverter
		{
			/// <summary>
			/// Intraday aggregation offers only SharedWindowProps.SupportedIntradayFillingMethods.
			/// Every other aggregation type offers all BlanksStrategy values, returned as an Array
			/// rather than the object[] named in the property's comment.
			/// </summary>
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// Validate input
				if (!(value is AggregationType))
					return DependencyProperty.UnsetValue;

				var aggregationType = (AggregationType)value;

				Array resultArray;
				if (value is AggregationType && (AggregationType)value == AggregationType.Intraday)
					resultArray = SharedWindowProps.SupportedIntradayFillingMethods;
				else
					resultArray = Enum.GetValues(typeof(BlanksStrategy));

				return resultArray;
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
				=> throw new NotImplementedException();
		}
	}
}
