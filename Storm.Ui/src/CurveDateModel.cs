/*
 * Holds the state behind a curve-date picker: the chosen date in Date, a read-only DateKind
 * derived from it, a per-model ExactDate, and day, month and year counts. The three counts are
 * linked two-way to Date through a private converter. Typing a count replaces Date with a
 * date-back of that period, and a change of Date refreshes the matching count. Every change of
 * Date runs a callback that reclassifies it and writes DateKind through its private key.
 */
using Ellevo.Presentation;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Storm.Ui
{
	/// <summary>
	/// Encapsulates a 'Curve Date' UI element.
	/// </summary>
	public class CurveDateModel : DependencyObject
	{
		/// <summary>
		/// Only the holder of this key can write DateKind, so it changes solely through the Date
		/// callback.
		/// </summary>
		private static readonly DependencyPropertyKey __dateKindPropertyKey;
		public static readonly DependencyProperty DateKindProperty;
		public static readonly DependencyProperty DateRangeProperty;
		public static readonly DependencyProperty DateProperty;
		public static readonly DependencyProperty ExactDateProperty;
		public static readonly DependencyProperty DaysBackProperty;
		public static readonly DependencyProperty MonthsBackProperty;
		public static readonly DependencyProperty YearsBackProperty;

		private static readonly IValueConverter __converter = new DateBackToDateConverter();
		static CurveDateModel()
		{
			PropertyHelper<CurveDateModel>.RegisterReadOnly(ref __dateKindPropertyKey, ref DateKindProperty, nameof(DateKind));
			// Date starts as the shared Today instance, and a registered default does not run the
			// change callback.
			PropertyHelper<CurveDateModel>.Register(ref DateProperty, nameof(Date), new FrameworkPropertyMetadata(Storm.Layout.Today.Instance, OnDatePropertyChanged));
			PropertyHelper<CurveDateModel>.Register(ref ExactDateProperty, nameof(ExactDate));
			
			// Each count starts at 1, which is the value shown when Date is not a date-back of
			// that count's period.
			PropertyHelper<CurveDateModel>.Register(ref DaysBackProperty, nameof(DaysBack), 1);
			PropertyHelper<CurveDateModel>.Register(ref MonthsBackProperty, nameof(MonthsBack),1);
			PropertyHelper<CurveDateModel>.Register(ref YearsBackProperty, nameof(YearsBack), 1);
		}

		public CurveDateModel()
		{
			// Set per instance because a registered default would be one object shared by every
			// model.
			SetValue(ExactDateProperty,new Storm.Layout.ExactDate());
			// The period passed with each binding tells the converter which date-back this count
			// belongs to.
			this.Bind(DaysBackProperty, this, DateProperty, BindingMode.TwoWay, __converter, Storm.Layout.DateBack.Period.Day);
			this.Bind(MonthsBackProperty, this, DateProperty, BindingMode.TwoWay, __converter, Storm.Layout.DateBack.Period.Month);
			this.Bind(YearsBackProperty, this, DateProperty, BindingMode.TwoWay, __converter, Storm.Layout.DateBack.Period.Year);
		}
		private static void OnDatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			
			var model = (CurveDateModel) d;
		
			CurveDateKind dateKind;
			switch (e.NewValue)
			{
				case Storm.Layout.Latest _:
					dateKind = CurveDateKind.Latest;
					break;
				case Storm.Layout.ExactDate _:
					dateKind = CurveDateKind.Exact;
					break;
				case Storm.Layout.CellReferenceDate _:
					dateKind = CurveDateKind.CellReference;
					break;
				// Example: DateBack(6, Month) gives MonthsBack; a period outside the four handled
				// here throws.
				case Storm.Layout.DateBack dateBack:
					switch (dateBack.DatePeriod)
					{
						case Storm.Layout.DateBack.Period.Day:
							dateKind = CurveDateKind.DaysBack;
							break;
						case Storm.Layout.DateBack.Period.Year:
							dateKind = CurveDateKind.YearsBack;
							break;
						case Storm.Layout.DateBack.Period.Month:
							dateKind = CurveDateKind.MonthsBack;
							break;
						case Storm.Layout.DateBack.Period.Week:
							dateKind = CurveDateKind.WeeksBack;
							break;
						default:
							throw new Exception("Unknown type");
					}
					break;
				// Today, null and any other date type all count as Today.
				default:
					dateKind = CurveDateKind.Today;
					break;
			}
			model.SetValue(__dateKindPropertyKey, dateKind);
		}

		public CurveDateKind DateKind
		{
			get => (CurveDateKind)GetValue(DateKindProperty);
		}

		public Storm.Layout.ICurveDate Date
		{
			get => (Storm.Layout.ICurveDate)GetValue(DateProperty);
			set => SetValue(DateProperty,value);
		}
		public Storm.Layout.ExactDate ExactDate => (Storm.Layout.ExactDate)GetValue(ExactDateProperty);

		public int DaysBack
		{
			get => (int) GetValue(DaysBackProperty);
			set => SetValue(DaysBackProperty,value);
		}

		public int MonthsBack
		{
			get => (int) GetValue(MonthsBackProperty);
			set => SetValue(MonthsBackProperty,value);
		}

		public int YearsBack
		{
			get => (int) GetValue(YearsBackProperty);
			set => SetValue(YearsBackProperty,value);
		}

		public override string ToString()
		{
			return Date?.DisplayString;
		}
		private class DateBackToDateConverter : IValueConverter
		{
			public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
			{
				// Example: with Date = DateBack(6, Month), the MonthsBack binding gets 6, while
				// the days and years bindings get UnsetValue and fall back to their default of 1.
				if (value is Storm.Layout.DateBack dateBack && parameter is Storm.Layout.DateBack.Period dateBackPeriodRequested)
				{
					if (dateBack.DatePeriod == dateBackPeriodRequested)
					{
						return dateBack.Number;
					} 
				}
				return DependencyProperty.UnsetValue;
			}

			public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
			{
				// Example: setting DaysBack to 3 writes DateBack(3, Day) into Date, which in turn
				// sets DateKind to DaysBack.
				if (value is int number && parameter is Storm.Layout.DateBack.Period period)
				{
					return new Storm.Layout.DateBack(number,period);
				}

				return DependencyProperty.UnsetValue;
			}
		}
	}
}
