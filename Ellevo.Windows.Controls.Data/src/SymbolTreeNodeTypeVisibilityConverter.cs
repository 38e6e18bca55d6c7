/*
 * Shows or hides an element by whether the bound tree node is a branch or a leaf, whether it
 * arrives as a reference or as a tree node object. With visibleIfBranch true, branches are Visible
 * and leaves Collapsed; false swaps them. Other values, null included, give UnsetValue, and
 * ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Ellevo.Data;
using Ellevo.Presentation;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	public class SymbolTreeNodeTypeVisibilityConverter : IValueConverter
	{
		private readonly bool	_visibleIfBranch;

		public virtual object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			if (value is BranchReference || value is SymbolTreeBranch)
			{
				if (!_visibleIfBranch)
				{
					return VisibilityBoxes.Collapsed;
				}
				return VisibilityBoxes.Visible;
			}
			if (value is LeafReference || value is SymbolTreeLeaf)
			{
				if (!_visibleIfBranch)
				{
					return VisibilityBoxes.Visible;
				}
				return VisibilityBoxes.Collapsed;
			}
			return DependencyProperty.UnsetValue;
		}

		object? IValueConverter.ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		public SymbolTreeNodeTypeVisibilityConverter(bool visibleIfBranch)
		{
			_visibleIfBranch = visibleIfBranch;
		}

		/// <summary>
		/// Example: a SymbolTreeLeaf through this instance returns Collapsed, and a BranchReference
		/// returns Visible.
		/// </summary>
		public static IValueConverter VisibleIfFolderSelectedConverter { get; } = new SymbolTreeNodeTypeVisibilityConverter(true);

		public static IValueConverter CollapsedIfFolderSelectedConverter { get; } = new SymbolTreeNodeTypeVisibilityConverter(false);
	}
}
