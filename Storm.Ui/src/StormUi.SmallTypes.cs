/*
 * Small helpers nested in and alongside the add-in's partial class. TableHelper sizes an Excel
 * range from its first cell, using the quote direction and the table's counts. MyHost turns an
 * Image into an IPictureDisp for Office, and a one-way WPF converter formats dates.
 */
using Extensibility;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using Storm.DataSource;
using Storm.Rtd;
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows;

namespace Storm.Ui
{
	public partial class StormUi
		: IDTExtensibility2
		, IRibbonExtensibility
	{
		private static class TableHelper
		{
			/// <summary>
			/// The period side adds 2 cells, or 3 with an empty line below the header, and the
			/// field side adds 1. For example, Vertical with 4 fields, 10 periods and the empty
			/// line gives Resize[5, 13], and Resize takes rows first.
			/// </summary>
			public static Range GetHistoryRange(Range cell, TableInfo tableInfo)
			{
				int width, height;

				if (tableInfo.Options.QuotesDirection == Layout.QuotesDirection.Vertical)
				{
					width = tableInfo.NumberOfFields + 1;
					height = tableInfo.NumberOfPeriods + (tableInfo.Options.ShowEmptyLineBelowHeader ? 3 : 2);
				}
				else
				{
					width = tableInfo.NumberOfPeriods + (tableInfo.Options.ShowEmptyLineBelowHeader ? 3 : 2);
					height = tableInfo.NumberOfFields + 1;
				}

				return ExcelUtilities.FirstCell(cell).Resize[width, height];
			}

			public static Range GetTableRange(Range cell, MarkerData markerData)
			{
				int width, height;

				// The non-vertical branch passes NumberOfColumns + 1 first, and the vertical
				// branch swaps the two sizes.
				if (markerData.QuotesDirection != Layout.QuotesDirection.Vertical)
				{
					width = markerData.NumberOfColumns + 1;
					height = markerData.NumberOfRows + 2;
				}
				else
				{
					height = markerData.NumberOfColumns + 1;
					width = markerData.NumberOfRows + 2;
				}

				return ExcelUtilities.FirstCell(cell).Resize[width, height];
			}

			public static Range GetSymbolPropertiesRange(Range cell, int symbols, int props, Layout.QuotesDirection direction)
			{
				int width, height;

				if (direction == Layout.QuotesDirection.Vertical)
				{
					width = symbols + 1;
					height = props + 1;
				}
				else
				{
					height = symbols + 1;
					width = props + 1;
				}

				return ExcelUtilities.FirstCell(cell).Resize[width, height];
			}
		}

		private class MyHost
			: System.Windows.Forms.AxHost
		{
			public MyHost()
				: base("59EE46BA-677D-4d20-BF10-8D8067CB8B33")
			{
			}

			/// <summary>
			/// GetIPictureDispFromPicture is protected static on AxHost, so deriving from AxHost is
			/// what allows this public wrapper.
			/// </summary>
			public static stdole.IPictureDisp GettIPictureDispFromPicture(Image image)
			{
				return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
			}
		}

		private enum CheckStatus
		{
			Error,
			OK,
			DhNotSupported,
			AuthNotSupported,
			Canceled
		}
	}

	public class StormBootstrapKeys
	{
		/// <summary>
		/// nameof makes each constant equal its own identifier, for example "DownloadsUrl".
		/// </summary>
		public const string ExampleSheetsUrl = nameof(ExampleSheetsUrl);
		public const string DownloadsUrl = nameof(DownloadsUrl);
	}

	[System.Windows.Data.ValueConversion(typeof(DateTime), typeof(string))]
	public class DateStringConverter : System.Windows.Data.IValueConverter
	{
		/// <summary>
		/// Non-DateTime values and DateTime.MinValue give empty text, and MaxValue gives "Latest".
		/// Any other date uses the culture's short date pattern.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is System.DateTime time)
			{
				if (time != System.DateTime.MinValue)
				{
					if (time != System.DateTime.MaxValue)
					{
						return time.ToString("d", culture);
					}
					else
					{
						return "Latest";
					}
				}
			}
			return string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// This always throws, so the converter only serves one-way bindings.
			throw new NotSupportedException();
		}
	}
}
