/*
 * Binding converters that read a symbol tree node's attribute array. FolderTypeValue returns the
 * value of the first CdhFolderTypeNodeAttribute, or CdhFolderType.None if there is none. The other
 * two map the array to a true/false or Visible/Collapsed pair, either by a condition passed as the
 * parameter or by whether the array is empty. Any input that is not a ReadOnlyArray of attributes
 * gives UnsetValue, and ConvertBack throws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using QuadeRex.Collections;
using Ellevo.Data;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	public static class SymbolTreeNodeConverters
	{
		private class FolderTypeConverter : IValueConverter
		{
			public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
			{
				if (!(value is ReadOnlyArray<SymbolTreeNodeAttribute> array))
				{
					return DependencyProperty.UnsetValue;
				}
				// The scan stops at the first match, so any later folder type attributes are
				// ignored.
				foreach (SymbolTreeNodeAttribute current in array)
				{
					if (current is SymbolTreeNodeAttributes.CdhFolderTypeNodeAttribute cdhFolderTypeNodeAttribute)
					{
						return cdhFolderTypeNodeAttribute.Value;
					}
				}
				return CdhFolderType.None;
			}

			public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		private class HasAttributesConverter : IValueConverter
		{
			private readonly object?	_valueIfFalse;

			private readonly object?	_valueIfTrue;

			public HasAttributesConverter(object? valueIfFalse, object? valueIfTrue)
			{
				_valueIfFalse = valueIfFalse;
				_valueIfTrue = valueIfTrue;
			}

			/// <summary>
			/// A NodeAttributesCondition parameter takes precedence over the emptiness test.
			/// Example: VisibleIfHasAttributes on an empty array with no parameter returns
			/// Collapsed, and with one element returns Visible.
			/// </summary>
			public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
			{
				if (!(value is ReadOnlyArray<SymbolTreeNodeAttribute> readOnlyArray))
				{
					return DependencyProperty.UnsetValue;
				}
				if (parameter is NodeAttributesCondition nodeAttributesCondition)
				{
					if (nodeAttributesCondition(readOnlyArray))
					{
						return _valueIfTrue;
					}
					return _valueIfFalse;
				}
				if (!readOnlyArray.Any())
				{
					return _valueIfFalse;
				}
				return _valueIfTrue;
			}

			public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The false and true results are boxed once when the converter is created and returned as
		/// the same objects on every call.
		/// </summary>
		public static IValueConverter TrueIfHasAttributes { get; } = new HasAttributesConverter(false, true);

		public static IValueConverter VisibleIfHasAttributes { get; } = new HasAttributesConverter(Visibility.Collapsed, Visibility.Visible);

		public static IValueConverter FolderTypeValue { get; } = new FolderTypeConverter();
	}
}
