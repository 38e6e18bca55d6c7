/*
 * A WPF picker that shows an aggregation choice, an interpolation choice, or both, depending on
 * how a display frequency compares with the frequency of the data. Changing any of the three
 * frequency properties runs Reconfigure. Reconfigure works out two flags, fills a default into the
 * relevant method when it is null, and shows or collapses the matching label and combo box pairs.
 * The static lists supply the items for the two combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Storm.Ui
{
	/// <summary>
	///     Stellt das RescaleParamPicker-Control bereit.
	/// </summary>
	public partial class RescaleParamPicker
	{
		public const RescaleAggregationType DefaultAggregationMethod = RescaleAggregationType.Average;
		/// <summary>
		/// Never assigned, so it stays null, which matches the "None" entry of Interpolations.
		/// </summary>
		public static readonly RescaleInterpolation? DefaultInterpolationMethod;

		/// <summary>
		///     Gets the aggregation enumeration values
		/// </summary>
		public static IEnumerable<RescaleAggregationType> Aggregations
		{
			// Enum.GetValues returns every member, ordered by its underlying value.
			get => (RescaleAggregationType[]) Enum.GetValues(typeof(RescaleAggregationType));
		}

		/// <summary>
		///     Gets the interpolation options as key/value pairs
		///     where key is the display name of the RescaleInterpolation enum
		///     value -- and use null for 'none'
		/// </summary>
		public static IEnumerable<KeyValuePair<string, RescaleInterpolation?>> Interpolations
		{
			get
			{
				// Each label comes from EnumDisplayNameConverter under the invariant culture.
				// Prepending "None" with a null value lets the user pick no interpolation at all.
				return ((RescaleInterpolation[])Enum.GetValues(typeof(RescaleInterpolation)))
					.Select(i => new KeyValuePair<string, RescaleInterpolation?>(
						(string)EnumDisplayNameConverter.Default.Convert(i, typeof(string), null, CultureInfo.InvariantCulture),
						i))
					.Prepend(new KeyValuePair<string, RescaleInterpolation?>("None", null));
			}
		}

		/// <summary>
		/// Only the three frequency properties get callbacks. Picking a method does not itself
		/// reconfigure, although Reconfigure reads AggregationMethod.
		/// </summary>
		static RescaleParamPicker() =>
			new PropertyHelper<RescaleParamPicker>()
				.Register<VeldeliaSymbolFrequency>(ref FieldFrequencyProperty, nameof(FieldFrequency), new PropertyMetadata(new PropertyChangedCallback(OnFieldFrequencyChanged)))
				.Register<VeldeliaSymbolFrequency>(ref DisplayFrequencyProperty, nameof(DisplayFrequency), new PropertyMetadata(new PropertyChangedCallback(OnDisplayFrequencyChanged)))
				.Register<IEnumerable<VeldeliaSymbolFrequency>>(ref DateFrequenciesProperty, nameof(DateFrequencies), new PropertyMetadata(new PropertyChangedCallback(OnDateFrequenciesChanged)))
				.Register<RescaleInterpolation?>(ref InterpolationMethodProperty, nameof(InterpolationMethod))
				.Register<RescaleAggregationType?>(ref AggregationMethodProperty, nameof(AggregationMethod));

		public static readonly DependencyProperty FieldFrequencyProperty;
		public static readonly DependencyProperty DisplayFrequencyProperty;
		public static readonly DependencyProperty InterpolationMethodProperty;
		public static readonly DependencyProperty AggregationMethodProperty;
		public static readonly DependencyProperty DateFrequenciesProperty;

		public RescaleParamPicker()
		{
			InitializeComponent();
		}

		public VeldeliaSymbolFrequency FieldFrequency
		{
			get => (VeldeliaSymbolFrequency) GetValue(FieldFrequencyProperty);
			set => SetValue(FieldFrequencyProperty, value);
		}

		public VeldeliaSymbolFrequency DisplayFrequency
		{
			get => (VeldeliaSymbolFrequency) GetValue(DisplayFrequencyProperty);
			set => SetValue(DisplayFrequencyProperty, value);
		}

		public RescaleAggregationType? AggregationMethod
		{
			get => (RescaleAggregationType?) GetValue(AggregationMethodProperty);
			set => SetValue(AggregationMethodProperty, value);
		}

		public RescaleInterpolation? InterpolationMethod
		{
			get => (RescaleInterpolation?) GetValue(InterpolationMethodProperty);
			set => SetValue(InterpolationMethodProperty, value);
		}
		public IEnumerable<VeldeliaSymbolFrequency> DateFrequencies
		{
			get => (IEnumerable<VeldeliaSymbolFrequency>) GetValue(DateFrequenciesProperty);
			set => SetValue(DateFrequenciesProperty, value);
		}

		private static void OnDisplayFrequencyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
			((RescaleParamPicker)d).Reconfigure();

		private static void OnDateFrequenciesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
			((RescaleParamPicker)d).Reconfigure();

		private static void OnFieldFrequencyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
			((RescaleParamPicker)d).Reconfigure();

		/// <summary>
		/// With a field frequency, exactly one flag is set: aggregation when the display frequency
		/// is coarser, and interpolation otherwise, including an equal frequency. Without one, each
		/// non-null entry of DateFrequencies is compared, so a mixed set can show both pickers. A
		/// null display frequency collapses both.
		/// </summary>
		private void Reconfigure()
		{
			var displayFrequency = DisplayFrequency;
			var fieldFrequency = FieldFrequency;

			var aggregableDateFrequencyDetected = false;
			var rescalableDateFrequencyDetected = false;

			if (displayFrequency != null)
			{
				if (fieldFrequency != null)
				{
					if (displayFrequency.IsCoarserThan(fieldFrequency))
					{
						aggregableDateFrequencyDetected = true;
					}
					else
					{
						rescalableDateFrequencyDetected = true;
					}
				}
				else if(DateFrequencies != null)
				{
					foreach(var entry in DateFrequencies.SelectNonNull(x => x))
					{
						if (displayFrequency.CompareTo(entry) > 0)
						{
							aggregableDateFrequencyDetected = true;
						}
						else
						{
							rescalableDateFrequencyDetected = true;
						}
					}
					// Covers the case where DateFrequencies has items but the loop set neither
					// flag. The current AggregationMethod then decides which picker stays visible.
					if (DateFrequencies.Any() && !aggregableDateFrequencyDetected && !rescalableDateFrequencyDetected)
					{
						if (AggregationMethod != null)
						{
							aggregableDateFrequencyDetected = true;
						}
						else
						{
							rescalableDateFrequencyDetected = true;
						}
					}
				}
			}

			var aggregationVisibility = aggregableDateFrequencyDetected ? Visibility.Visible : Visibility.Collapsed;
			var interpolationVisibility = rescalableDateFrequencyDetected ? Visibility.Visible : Visibility.Collapsed;

			// Defaults only fill a null value, so an existing choice survives and a method whose
			// picker is collapsed keeps its value.
			if (aggregableDateFrequencyDetected)
			{
				if (AggregationMethod == null)
				{
					AggregationMethod = RescaleAggregationType.Average;
				}
			}

			if (rescalableDateFrequencyDetected)
			{
				if (InterpolationMethod == null)
				{
					// Because DefaultInterpolationMethod is null, this assignment leaves
					// InterpolationMethod null, meaning "None".
					InterpolationMethod = DefaultInterpolationMethod;
				}
			}

			_aggregationsLabel.Visibility = aggregationVisibility;
			_aggregationsComboBox.Visibility = aggregationVisibility;
			_interpolationsComboBox.Visibility = interpolationVisibility;
			_interpolationsLabel.Visibility = interpolationVisibility;
		}
	}
}
