/*
 * Maps a SynchronizationStatus to a display value through a function fixed per instance. Because
 * the constructor is private, the three static instances are the only ones. Any value that is not
 * a status gives UnsetValue, and ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Ellevo.Data;
using Ellevo.Presentation;
using QuadeRex;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	public sealed class SyncStatusConverter : IValueConverter
	{
		/// <summary>
		/// Returns false only when the status's underlying value is 0, and true for every other
		/// status.
		/// </summary>
		public static readonly SyncStatusConverter FalseIfSynchronizing = new SyncStatusConverter((SynchronizationStatus value) => (!(value != 0)) ? BooleanBoxes.False : BooleanBoxes.True);

		/// <summary>
		/// The two error converters are inverses: Error gives Visible here and Collapsed in
		/// CollapsedIfError, and any other status gives the opposite.
		/// </summary>
		public static readonly SyncStatusConverter VisibleIfError = new SyncStatusConverter((SynchronizationStatus value) => (value != SynchronizationStatus.Error) ? Visibility.Collapsed : Visibility.Visible);

		public static readonly SyncStatusConverter CollapsedIfError = new SyncStatusConverter((SynchronizationStatus value) => (value != SynchronizationStatus.Error) ? Visibility.Visible : Visibility.Collapsed);

		private readonly Func<SynchronizationStatus, object?>	_converter;
		private SyncStatusConverter(Func<SynchronizationStatus, object?> converter)
		{
			_converter = converter;
		}

		public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			// A null or other-typed value falls through to UnsetValue, so the binding uses its
			// fallback.
			if (value is SynchronizationStatus)
			{
				return _converter((SynchronizationStatus)value);
			}
			return DependencyProperty.UnsetValue;
		}

		object? IValueConverter.ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
