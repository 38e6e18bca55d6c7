/*
 * A WPF options control that collects a date range, a sampling frequency, a compression step and a
 * week start day for a curve series. The static constructor registers all nine dependency
 * properties. FrequencyType drives the compression combo box in two ways: a one-way converter
 * binding fills its items, and a change callback moves its selection back to the first entry. The
 * two cell-reference inputs and the two calendar inputs share one callback. That callback rebuilds
 * both DateFrom and DateTo as providers, and a cell reference takes precedence over a calendar
 * date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ellevo.Data;
using Ellevo.Presentation;
using Storm.Layout;

namespace Storm.Ui
{
	public partial class CurveSeriesDateOptions
	{
		/// <summary>
		/// Pairs of nullable frequency and display label, yielded in display order. The first entry
		/// has a null key labelled "Native", so choosing it sets FrequencyType to null, which
		/// leaves the compression list without items.
		/// </summary>
		public static IEnumerable<KeyValuePair<VeldeliaSymbolFrequencyType?, string>> SupportedFrequencyTypes
		{
			get
			{
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>((VeldeliaSymbolFrequencyType?) null, "Native");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Minutely, "Minutely");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Hourly, "Hourly");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Daily, "Daily");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Business, "Business");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Weekly, "Weekly");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Monthly, "Monthly");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Quarterly, "Quarterly");
				yield return new KeyValuePair<VeldeliaSymbolFrequencyType?, string>(VeldeliaSymbolFrequencyType.Yearly, "Yearly");
			}
		}

		/// <summary>
		/// Yields the days Monday through Sunday in that order, while WeekStart defaults to Sunday,
		/// the last entry.
		/// </summary>
		public static IEnumerable<VeldeliaWeeklyFrequencyDay> WeekStartDays
		{
			get
			{
				yield return VeldeliaWeeklyFrequencyDay.Monday;
				yield return VeldeliaWeeklyFrequencyDay.Tuesday;
				yield return VeldeliaWeeklyFrequencyDay.Wednesday;
				yield return VeldeliaWeeklyFrequencyDay.Thursday;
				yield return VeldeliaWeeklyFrequencyDay.Friday;
				yield return VeldeliaWeeklyFrequencyDay.Saturday;
				yield return VeldeliaWeeklyFrequencyDay.Sunday;
			}
		}

		/// <summary>
		/// Each Register call fills the matching static field through ref, so those fields are set
		/// before any instance exists. Compression defaults to 1 and WeekStart to Sunday. DateFrom
		/// and DateTo get no callback because they are only outputs of OnDateInputChanged.
		/// </summary>
		static CurveSeriesDateOptions() =>
			new PropertyHelper<CurveSeriesDateOptions>()
				.Register<VeldeliaSymbolFrequencyType?>(ref FrequencyTypeProperty, nameof(FrequencyType), new PropertyMetadata(new PropertyChangedCallback(OnFrequencyTypeChanged)))
				.Register<int>(ref CompressionProperty, nameof(Compression), 1)
				.Register<VeldeliaWeeklyFrequencyDay?>(ref WeekStartProperty, nameof(WeekStart), (VeldeliaWeeklyFrequencyDay?) VeldeliaWeeklyFrequencyDay.Sunday)
				.Register<IDateTimeProvider>(ref DateFromProperty, nameof(DateFrom))
				.Register<IDateTimeProvider>(ref DateToProperty, nameof(DateTo))
				.Register<string>(ref DateFromCellRefProperty, nameof(DateFromCellRef), new PropertyMetadata(new PropertyChangedCallback(OnDateInputChanged)))
				.Register<string>(ref DateToCellRefProperty, nameof(DateToCellRef), new PropertyMetadata(new PropertyChangedCallback(OnDateInputChanged)))
				.Register<DateTime?>(ref CalendarDateFromProperty, nameof(CalendarDateFrom), new PropertyMetadata(new PropertyChangedCallback(OnDateInputChanged)))
				.Register<DateTime?>(ref CalendarDateToProperty, nameof(CalendarDateTo), new PropertyMetadata(new PropertyChangedCallback(OnDateInputChanged)));

		public static readonly DependencyProperty FrequencyTypeProperty;
		public static readonly DependencyProperty CompressionProperty;
		public static readonly DependencyProperty DateFromProperty;
		public static readonly DependencyProperty DateToProperty;
		public static readonly DependencyProperty WeekStartProperty;
		public static readonly DependencyProperty CalendarDateFromProperty;
		public static readonly DependencyProperty CalendarDateToProperty;
		public static readonly DependencyProperty DateFromCellRefProperty;
		public static readonly DependencyProperty DateToCellRefProperty;


		public CurveSeriesDateOptions()
		{
			InitializeComponent();
			// FrequencyType flows one way into the items list. Compression is bound two way to the
			// combo box text, passing through CompressionConverter between int and string.
			BindingHelpers.Bind(_compressionComboBox, ItemsControl.ItemsSourceProperty, this, FrequencyTypeProperty, BindingMode.OneWay,
				new CompressionValuesConverter(), null, null);
			BindingHelpers.Bind(_compressionComboBox, ComboBox.TextProperty, this, CompressionProperty, BindingMode.TwoWay,
				new CompressionConverter(), null, null);
		}

		public VeldeliaSymbolFrequencyType? FrequencyType
		{
			get => (VeldeliaSymbolFrequencyType?) GetValue(FrequencyTypeProperty);
			set => SetValue(FrequencyTypeProperty, value);
		}

		public int Compression
		{
			get => (int) GetValue(CompressionProperty);
			set => SetValue(CompressionProperty, value);
		}

		public VeldeliaWeeklyFrequencyDay? WeekStart
		{
			get => (VeldeliaWeeklyFrequencyDay?) GetValue(WeekStartProperty);
			set => SetValue(WeekStartProperty, value);
		}

		public IDateTimeProvider DateFrom
		{
			get => (IDateTimeProvider) GetValue(DateFromProperty);
			set => SetValue(DateFromProperty, value);
		}

		public IDateTimeProvider DateTo
		{
			get => (IDateTimeProvider) GetValue(DateToProperty);
			set => SetValue(DateToProperty, value);
		}

		public string DateFromCellRef
		{
			get => (string) GetValue(DateFromCellRefProperty);
			set => SetValue(DateFromCellRefProperty, value);
		}

		public string DateToCellRef
		{
			get => (string) GetValue(DateToCellRefProperty);
			set => SetValue(DateToCellRefProperty, value);
		}

		/// <summary>
		/// The getter turns an unset (null) value into DateTime.MinValue. The setter always stores
		/// a non-null value, so this property cannot clear the date; only a null written to
		/// CalendarDateFromProperty can.
		/// </summary>
		public DateTime CalendarDateFrom
		{
			get => ((DateTime?) GetValue(CalendarDateFromProperty)).GetValueOrDefault();
			set => SetValue(CalendarDateFromProperty, value);
		}

		public DateTime CalendarDateTo
		{
			get => ((DateTime?) GetValue(CalendarDateToProperty)).GetValueOrDefault();
			set => SetValue(CalendarDateToProperty, value);
		}

		// The window reads DateFrom/DateTo: the cell named for a date when there is one, else the calendar's date.
		private static void OnDateInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Both providers are rebuilt whichever of the four inputs changed. The raw nullable
			// values are read through GetValue, not through CalendarDateFrom/To, so an empty
			// calendar stays null instead of becoming DateTime.MinValue.
			var options = (CurveSeriesDateOptions) d;
			options.DateFrom = DateProvider((string) options.GetValue(DateFromCellRefProperty), (DateTime?) options.GetValue(CalendarDateFromProperty));
			options.DateTo = DateProvider((string) options.GetValue(DateToCellRefProperty), (DateTime?) options.GetValue(CalendarDateToProperty));
		}

		/// <summary>
		/// A cell reference that is not blank wins, and the provider keeps only the date part of
		/// what GetDateFromRange returns. Whitespace such as "  " counts as blank and falls through
		/// to the calendar date. With neither input the result is null.
		/// </summary>
		private static IDateTimeProvider DateProvider(string cellRef, DateTime? date) =>
			!string.IsNullOrWhiteSpace(cellRef) ? new ExcelCellReference(cellRef, cellRef.GetDateFromRange().Date)
			: date is DateTime value ? new StaticDateTime(value) : null;

		private static void OnFrequencyTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
			((CurveSeriesDateOptions) d).OnFrequencyTypeChanged();

		private void OnFrequencyTypeChanged()
		{
			if (_compressionComboBox != null)
			{
				// Moves the selection to the first compression entry, which is 1 for every listed
				// frequency type, so a value picked under the previous frequency is not kept. The
				// null check covers calls made while the named element is not yet assigned.
				_compressionComboBox.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// ConvertBack parses with int.TryParse. Text such as "abc" or an empty string returns
		/// UnsetValue, which makes the binding leave Compression at its previous value.
		/// </summary>
		private sealed class CompressionConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				if (!(value is int asInt))
				{
					return DependencyProperty.UnsetValue;
				}
				return asInt.ToString();
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				if (!(value is string asString) || !int.TryParse(asString, out var result))
				{
					return DependencyProperty.UnsetValue;
				}
				return result;
			}
		}

		private sealed class CompressionValuesConverter : IValueConverter
		{
			/// <summary>
			/// A lazy sequence that is rebuilt on each enumeration. Minutely uses fixed steps from
			/// 1 to 120, Hourly runs 1–24, Business and Daily share 1–15, Weekly runs 1–8, Monthly
			/// 1–12, Quarterly 1–4 and Yearly 1–5. Any other enum member yields an empty list.
			/// </summary>
			private static IEnumerable<int> GetCompressionValuesFor(VeldeliaSymbolFrequencyType frequencyType)
			{
				switch (frequencyType)
				{
					case VeldeliaSymbolFrequencyType.Minutely:
						yield return 1;
						yield return 5;
						yield return 10;
						yield return 15;
						yield return 20;
						yield return 30;
						yield return 60;
						yield return 90;
						yield return 120;
						break;
					case VeldeliaSymbolFrequencyType.Hourly:
						foreach (var value in Enumerable.Range(1, 24))
						{
							yield return value;
						}

						break;
					case VeldeliaSymbolFrequencyType.Business:
					case VeldeliaSymbolFrequencyType.Daily:
						foreach (var value in Enumerable.Range(1, 15))
						{
							yield return value;
						}

						break;
					case VeldeliaSymbolFrequencyType.Weekly:
						foreach (var value in Enumerable.Range(1, 8))
						{
							yield return value;
						}

						break;
					case VeldeliaSymbolFrequencyType.Monthly:
						foreach (var value in Enumerable.Range(1, 12))
						{
							yield return value;
						}

						break;
					case VeldeliaSymbolFrequencyType.Quarterly:
						foreach (var value in Enumerable.Range(1, 4))
						{
							yield return value;
						}

						break;
					case VeldeliaSymbolFrequencyType.Yearly:
						foreach (var value in Enumerable.Range(1, 5))
						{
							yield return value;
						}

						break;
				}
			}

			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				// A null FrequencyType ("Native") fails this pattern match. The resulting
				// UnsetValue makes the binding fall back, so the combo box gets no generated
				// compression values.
				if (!(value is VeldeliaSymbolFrequencyType freqType))
				{
					return DependencyProperty.UnsetValue;
				}
				return GetCompressionValuesFor(freqType);
			}

			/// <summary>
			/// Only reached by a binding that writes back, whereas the items binding in the
			/// constructor is one way.
			/// </summary>
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}
	}
}
