/*
 * A WPF user control that exposes a nullable contract count and two flags, for showing a chart and
 * for displaying dates, as dependency properties so that markup can bind to them. The static
 * constructor registers all three through one chained helper before any instance exists.
 */
using System.Windows;
using System.Windows.Controls;
using QuadeRex;
using Ellevo.Presentation;

namespace Storm.Ui
{
	public partial class ForwardCurveDateOptionsControl : UserControl
	{
		public static readonly DependencyProperty NumberOfContractsProperty;
		public static readonly DependencyProperty ShowChartProperty;
		public static readonly DependencyProperty DisplayDatesProperty;

		public bool ShowChart
		{
			get { return (bool)GetValue(ShowChartProperty); }
			set { SetValue(ShowChartProperty, value); }
		}

		public bool DisplayDates
		{
			get { return (bool)GetValue(DisplayDatesProperty); }
			set { SetValue(DisplayDatesProperty, value); }
		}

		public int? NumberOfContracts
		{
			get { return (int?)GetValue(NumberOfContractsProperty); }
			set { SetValue(NumberOfContractsProperty, value); }
		}

		static ForwardCurveDateOptionsControl()
		{
			new PropertyHelper<ForwardCurveDateOptionsControl>()
				.Register<int?>(ref NumberOfContractsProperty, nameof(NumberOfContracts))
				.Register<bool>(ref ShowChartProperty, nameof(ShowChart))
				.Register<bool>(ref DisplayDatesProperty, nameof(DisplayDates));
		}

		public ForwardCurveDateOptionsControl()
		{
			InitializeComponent();
			// Every new instance starts with both flags true. These assignments run after
			// InitializeComponent, so they overwrite anything the control's own markup set.
			ShowChart = true;
			DisplayDates = true;
		}
	}
}
