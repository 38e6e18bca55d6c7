/*
 * A one-way converter that yields true when the value is a SymbolTreeBranch or a BranchReference,
 * and false for anything else, null included. ConvertBack throws, and Default holds one shared
 * instance.
 */
using System;
using System.Windows.Data;
using Ellevo.Data;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	public class IsSymbolTreeFolderConverter : IValueConverter
	{
		public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			return value is SymbolTreeBranch || value is BranchReference;
		}

		object? IValueConverter.ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		public static IValueConverter Default { get; } = new IsSymbolTreeFolderConverter();
	}
}
