using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Excel = Microsoft.Office.Interop.Excel;

// ReSharper disable once CheckNamespace
namespace Storm.Ui
{
	public static class ChartTitleUtils
	{
		public const int MaxLength = 256;
		public const int SuggestedLength = 70;

		public static string GetTitle(Chart chart)
		{
			return chart is not { HasTitle: true } ? null : chart.ChartTitle.Text?.Trim();
		}

		public static bool IsGenericTitle(string title, IEnumerable<string> symbols)
		{
			var genericTitle = MakeTitle(symbols);
			return string.Equals(title?.Trim(), genericTitle);
		}

		public static bool IsGenericTitle(string title, IEnumerable<string> symbols, AggregationType aggregationType)
		{
			var genericTitle = MakeTitle(symbols, aggregationType);
			return string.Equals(title?.Trim(), genericTitle);
		}

		public static string MakeTitle(IEnumerable<string> symbols)
		{
			var builder = MakeBuilder(symbols);
			return builder.ToString();
		}

		public static string MakeTitle(IEnumerable<string> symbols, AggregationType aggregationType)
		{
			var builder = MakeBuilder(symbols);

			if (builder.Length > 0)
			{
				builder.Append('\n');
				builder.Append(string.Format(CultureInfo.CurrentCulture, "({0})", aggregationType));
			}

			var title = builder.ToString();
			if (title.Length >= MaxLength - 1)
			{
				// Excel error "Runtime error 1004 - Cannot set the caption property" 
				// occurs if generated auto title is over 255 characters. Crop it. Again.
				// NOTE: This seems to be an error in COM interop. .NET can accept strings up to string max length.
				title = title.Substring(0, MaxLength - 1);
			}

			return title;
		}

		private static StringBuilder MakeBuilder(IEnumerable<string> symbols)
		{
			var builder = new StringBuilder();

			var symbolNames = symbols?.GetEnumerator() ?? EmptyEnumerator<string>.Instance;

			while (symbolNames.MoveNext())
			{
				var symbol = symbolNames.Current?.Trim();

				// Empty symbol names are allowed.
				if (string.IsNullOrEmpty(symbol))
				{
					continue;
				}

				if (builder.Length + symbol.Length < 60)
				{
					if (builder.Length > 0)
					{
						builder.Append(", ");
					}

					// Text starting with "=" is taken as a formula by Excel.
					// As a quick fix, add one space before it.
					if (symbol.StartsWith("="))
					{
						builder.Append(' ');
					}

					builder.Append(symbol);
				}
				else
				{
					var count = 1;

					while (symbolNames.MoveNext())
					{
						count++;
					}

					builder.Append(string.Format(CultureInfo.CurrentCulture, " + {0} more...", count));
				}
			}

			return builder;
		}
	}
}
