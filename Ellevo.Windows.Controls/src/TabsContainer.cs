/*
 * Lays out tab items in a single horizontal row, each tab getting a width clamped between minimum
 * and maximum tab sizes, with a separate, larger minimum for the selected tab. Measure and arrange
 * resolve the same effective limits and then branch the same way. When SharedTabSize is usable,
 * every tab gets one common width. Otherwise each tab starts from its own unconstrained desired
 * width, and FactorWidths shrinks non-selected tabs proportionally when the row overflows.
 * GetMaximumDesiredWidthForSingleTab relies on the available size stored by the most recent
 * measure pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using QuadeRex;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
	public class TabsContainer : Panel
	{
		/// <summary>
		/// Available size from the latest MeasureOverride. GetMaximumDesiredWidthForSingleTab reads
		/// it, so its result reflects the last measure; before any measure it is a zero size.
		/// </summary>
		private Size _availableSize;

		/// <summary>
		/// NaN means unset: the effective minimum then becomes 0. Changing any of these four
		/// properties triggers a new measure.
		/// </summary>
		public static readonly DependencyProperty MinTabSizeProperty =
			DependencyProperty.Register(
				nameof(MinTabSize),
				typeof(double),
				typeof(TabsContainer),
				new FrameworkPropertyMetadata(
					Double.NaN,
					FrameworkPropertyMetadataOptions.AffectsMeasure));

		/// <summary>
		/// NaN means unset: the effective maximum then becomes Double.MaxValue.
		/// </summary>
		public static readonly DependencyProperty MaxTabSizeProperty =
			DependencyProperty.Register(
				nameof(MaxTabSize),
				typeof(double),
				typeof(TabsContainer),
				new FrameworkPropertyMetadata(
					Double.NaN,
					FrameworkPropertyMetadataOptions.AffectsMeasure));

		/// <summary>
		/// NaN, infinite or non-positive values switch layout to the dynamic per-tab widths.
		/// </summary>
		public static readonly DependencyProperty SharedTabSizeProperty =
			DependencyProperty.Register(
				nameof(SharedTabSize),
				typeof(double),
				typeof(TabsContainer),
				new FrameworkPropertyMetadata(
					Double.NaN,
					FrameworkPropertyMetadataOptions.AffectsMeasure));

		/// <summary>
		/// Invalid values (NaN, infinite, negative) fall back to the effective minimum tab size.
		/// </summary>
		public static readonly DependencyProperty MinSelectedTabSizeProperty =
			DependencyProperty.Register(
				nameof(MinSelectedTabSize),
				typeof(double),
				typeof(TabsContainer),
				new FrameworkPropertyMetadata(
					Double.NaN,
					FrameworkPropertyMetadataOptions.AffectsMeasure));

		public TabsContainer()
		{
		}

		public double MinTabSize
		{
			get => (double)GetValue(MinTabSizeProperty);
			set => SetValue(MinTabSizeProperty, value);
		}

		public double MaxTabSize
		{
			get => (double)GetValue(MaxTabSizeProperty);
			set => SetValue(MaxTabSizeProperty, value);
		}

		public double SharedTabSize
		{
			get => (double)GetValue(SharedTabSizeProperty);
			set => SetValue(SharedTabSizeProperty, value);
		}

		public double MinSelectedTabSize
		{
			get => (double)GetValue(MinSelectedTabSizeProperty);
			set => SetValue(MinSelectedTabSizeProperty, value);
		}

		/// <summary>
		/// Only NaN is replaced here. Any other value, including infinity, passes through
		/// unchanged.
		/// </summary>
		private double EffectiveMinTabSize
		{
			get
			{
				var value = MinTabSize;
				return Double.IsNaN(value) ? 0.0 : value;
			}
		}

		private double EffectiveMaxTabSize
		{
			get
			{
				var value = MaxTabSize;
				return Double.IsNaN(value) ? Double.MaxValue : value;
			}
		}

		/// <summary>
		/// Never NaN: an invalid value falls back to EffectiveMinTabSize, which is itself never
		/// NaN. GetEffectiveChildSize can therefore always apply it.
		/// </summary>
		private double EffectiveMinSelectedTabSize
		{
			get
			{
				var value = MinSelectedTabSize;
				if (Double.IsInfinity(value) || Double.IsNaN(value) || value < 0.0)
				{
					return EffectiveMinTabSize;
				}
				else
				{
					return value;
				}
			}
		}

		/// <summary>
		/// Null selects the dynamic layout path in both measure and arrange.
		/// </summary>
		private double? EffectiveSharedTabSize
		{
			get
			{
				var value = SharedTabSize;
				if (Double.IsNaN(value) || Double.IsInfinity(value) || value <= 0)
				{
					return null;
				}
				else
				{
					return value;
				}
			}
		}

		/// <summary>
		/// The available size is stored before anything else so that
		/// GetMaximumDesiredWidthForSingleTab can reuse it. All limits are snapped to pixels when
		/// layout rounding is on, so measure and arrange start from identical values. With no
		/// children the method returns Size.Empty rather than a zero size.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			_availableSize = availableSize;
			var children = InternalChildren;
			if (children.Count > 0)
			{
				var doRounding = UseLayoutRounding;
				var maxTabSize = TrySnapWidthToPixels(doRounding, EffectiveMaxTabSize);
				var minTabSize = TrySnapWidthToPixels(doRounding, EffectiveMinTabSize);
				var minSelTabSize = TrySnapWidthToPixels(doRounding, EffectiveMinSelectedTabSize);

				var sharedTabSizeNullable = EffectiveSharedTabSize;
				if (sharedTabSizeNullable != null)
				{
					var sharedTabSize = TrySnapWidthToPixels(doRounding, sharedTabSizeNullable.Value);
					return MeasureWithSharedTabSize(availableSize, doRounding, children, minTabSize, maxTabSize, minSelTabSize, sharedTabSize);
				}
				else
				{
					return MeasureWithDynamicTabSize(availableSize, doRounding, children, minTabSize, maxTabSize, minSelTabSize);
				}
			}
			return Size.Empty;
		}

		/// <summary>
		/// Each child is measured at the common width, but the reported total adds the larger of
		/// that width and the child's desired width. The measured width can therefore exceed what
		/// ArrangeWithSharedTabSize actually hands out. doRounding is accepted but not read here.
		/// </summary>
		private Size MeasureWithSharedTabSize(
			Size availableSize,
			bool doRounding,
			UIElementCollection children,
			double minTabSize,
			double maxTabSize,
			double minSelTabSize,
			double sharedTabSize)
		{
			double totalWidth = 0;
			double maxChildHeight = 0;

			var availableWidth = availableSize.Width;
			var effectiveSharedTabSize = GetEffectiveSharedTabSize(
				availableWidth,
				children,
				sharedTabSize,
				minTabSize,
				maxTabSize,
				minSelTabSize);

			for (int i = 0, iend = children.Count; i < iend; i++)
			{
				var child = children[i];

				if (child != null)
				{
					var isSelected = GetIsSelected(child);
					var effectiveSizeMinMax = GetEffectiveChildSize(
						effectiveSharedTabSize,
						isSelected,
						minTabSize,
						maxTabSize,
						minSelTabSize);

					// The selected tab may receive a larger width than the others, because
					// minSelTabSize raises its floor.
					child.Measure(new Size(effectiveSizeMinMax, availableSize.Height));
					var desiredSize = child.DesiredSize;
					totalWidth += Math.Max(effectiveSizeMinMax, desiredSize.Width);
					maxChildHeight = Math.Max(maxChildHeight, desiredSize.Height);
				}
			}

			return new Size(totalWidth, maxChildHeight);
		}

		/// <summary>
		/// First measures every child with infinite width to learn its natural size, then lets
		/// FactorWidths distribute the available width. Height comes from that first pass only.
		/// </summary>
		private Size MeasureWithDynamicTabSize(
			Size availableSize,
			bool doRounding,
			UIElementCollection children,
			double minTabSize,
			double maxTabSize,
			double minSelTabSize)
		{
			double totalWidth = 0;
			double maxChildHeight = 0;

			var desiredSizes = MeasureChildren(
				children,
				new Size(Double.PositiveInfinity, availableSize.Height));
			var finalWidths = FactorWidths(
				availableSize.Width, doRounding,
				desiredSizes, minTabSize, maxTabSize, minSelTabSize,
				out totalWidth, out maxChildHeight);

			// explicitly measure again the maximum of tabs required
			if (totalWidth > availableSize.Width)
			{
				totalWidth = 0;
				for (int i = 0; i < finalWidths.Length; i++)
				{
					var desiredSize = desiredSizes[i].DesiredSize;
					var effectiveWidth = finalWidths[i];
					if (effectiveWidth < desiredSize.Width)
					{
						desiredSizes[i].Child.Measure(new Size(
							effectiveWidth, availableSize.Height));
						totalWidth += desiredSizes[i].DesiredSize.Width;
					}
					else
					{
						totalWidth += desiredSize.Width;
					}
				}
			}

			return new Size(totalWidth, maxChildHeight);
		}

		// similar to MaxTabSize property but instead returns the maximum desired
		// width required for a single tab after taking into account the available width
		public double GetMaximumDesiredWidthForSingleTab()
		{
			var doRounding = UseLayoutRounding;
			var maxTabSize = TrySnapWidthToPixels(doRounding, EffectiveMaxTabSize);
			var minTabSize = TrySnapWidthToPixels(doRounding, EffectiveMinTabSize);
			var minSelTabSize = TrySnapWidthToPixels(doRounding, EffectiveMinSelectedTabSize);

			var children = InternalChildren;
			var desiredSizes = MeasureChildren(
				children,
				new Size(Double.PositiveInfinity, _availableSize.Height));
			var finalWidths = FactorWidths(
				_availableSize.Width, doRounding,
				desiredSizes, minTabSize, maxTabSize, minSelTabSize,
				out var neededWidth, out var _);

			// explicitly measure again the maximum of tabs required
			if (neededWidth > _availableSize.Width)
			{
				for (int i = 0; i < finalWidths.Length; i++)
				{
					var desiredSize = desiredSizes[i].DesiredSize;
					var effectiveWidth = finalWidths[i];
					if (effectiveWidth < desiredSize.Width)
					{
						desiredSizes[i].Child.Measure(new Size(
							effectiveWidth, _availableSize.Height));
					}
				}
			}

			var maxWidth = Double.MinValue;
			// Defaults to index 0 with an extra width of 0, so an absent selection adds nothing.
			var selectedWidthIndex = (index: 0, width: 0.0);
			for (int i = 0; i < desiredSizes.Length; i++)
			{
				if (desiredSizes[i].Child is ListBoxItem tab &&
					tab.IsSelected)
				{
					var element = this.GetButtonSize(tab);
					selectedWidthIndex = (i, element);
				}
				maxWidth = Math.Max(maxWidth, desiredSizes[i].DesiredSize.Width);
			}
			// When the selected tab is already the widest, its button is assumed to be included in
			// that width. Otherwise the selected tab's button width is added on top of the widest
			// tab.
			if (desiredSizes.Length > 0 && desiredSizes[selectedWidthIndex.index].DesiredSize.Width == maxWidth)
			{
				return maxWidth;
			}
			return maxWidth + selectedWidthIndex.width;
		}

		/// <summary>
		/// Width of the first visible Button found inside a ListBoxItem, including its left margin.
		/// Non-items and hidden or absent buttons give 0.
		/// </summary>
		private double GetButtonSize(UIElement element)
		{
			if (element is ListBoxItem item)
			{
				var button = VisualTreeUtils.FindVisualChild<System.Windows.Controls.Button>(element, Int32.MaxValue);
				if (button != null && button.Visibility == Visibility.Visible)
				{
					return button.ActualWidth + button.Margin.Left;
				}
			}
			return 0;
		}

		/// <summary>
		/// Mirrors MeasureOverride, so arrange uses the same snapped limits and the same layout
		/// branch. With no children, finalSize is returned unchanged.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize)
		{
			var children = InternalChildren;
			if (children.Count > 0)
			{
				var doRounding = UseLayoutRounding;
				var maxTabSize = TrySnapWidthToPixels(doRounding, EffectiveMaxTabSize);
				var minTabSize = TrySnapWidthToPixels(doRounding, EffectiveMinTabSize);
				var minSelTabSize = TrySnapWidthToPixels(doRounding, EffectiveMinSelectedTabSize);

				var sharedTabSizeNullable = EffectiveSharedTabSize;
				if (sharedTabSizeNullable != null)
				{
					var sharedTabSize = TrySnapWidthToPixels(doRounding, sharedTabSizeNullable.Value);
					return ArrangeWithSharedTabSize(
						finalSize,
						doRounding,
						children,
						minTabSize,
						maxTabSize,
						minSelTabSize,
						sharedTabSize);
				}
				else
				{
					return ArrangeWithDynamicTabSize(
						finalSize,
						doRounding,
						children,
						minTabSize,
						maxTabSize,
						minSelTabSize);
				}
			}
			return finalSize;
		}

		/// <summary>
		/// Tabs are placed left to right with no gaps. The returned width is the sum of the
		/// assigned widths, not finalSize.Width.
		/// </summary>
		private Size ArrangeWithSharedTabSize(
			Size finalSize,
			bool doRounding,
			UIElementCollection children,
			double minTabSize,
			double maxTabSize,
			double minSelTabSize,
			double sharedTabSize)
		{
			var width = finalSize.Width;
			var height = finalSize.Height;
			double startX = 0.0;

			// Recomputed against the final width rather than reused from measure, so the arranged
			// widths can differ from the measured ones.
			var effectiveSharedTabSize = GetEffectiveSharedTabSize(
				width,
				children,
				sharedTabSize,
				minTabSize,
				maxTabSize,
				minSelTabSize);

			for (int i = 0, iend = children.Count; i < iend; i++)
			{
				var child = children[i];

				if (child != null)
				{
					var isSelected = GetIsSelected(child);
					var effectiveSizeMinMax = GetEffectiveChildSize(
						effectiveSharedTabSize,
						isSelected,
						minTabSize,
						maxTabSize,
						minSelTabSize);

					child.Arrange(new Rect(startX, 0, effectiveSizeMinMax, height));
					startX += effectiveSizeMinMax;
				}
			}

			return new Size(startX, height);
		}

		/// <summary>
		/// Reads the DesiredSize left by the measure pass without measuring again, then distributes
		/// finalSize.Width the same way as measure did. Null children are skipped, so positions
		/// follow only the non-null tabs.
		/// </summary>
		private Size ArrangeWithDynamicTabSize(
			Size finalSize,
			bool doRounding,
			UIElementCollection children,
			double minTabSize,
			double maxTabSize,
			double minSelTabSize)
		{
			var desiredSizes = GetDesiredSizes(children);
			var finalWidths = FactorWidths(
				finalSize.Width, doRounding,
				desiredSizes, minTabSize, maxTabSize, minSelTabSize);
			double startX = 0.0;
			for (int i = 0; i < finalWidths.Length; i++)
			{
				var width = finalWidths[i];
				desiredSizes[i].Child.Arrange(new Rect(startX, 0, width, finalSize.Height));
				startX += width;
			}
			return finalSize;
		}

		/// <summary>
		/// Clamps each desired width between the child's min/max and rounds it up, giving the
		/// widths the tabs want. If their sum exceeds availableWidth, the selected tab keeps its
		/// width, and every other tab keeps its minimum plus a proportional share of the rest.
		/// Example: available 300, unselected tabs wanting 150, 150 and 100, minimum 50. Needed is
		/// 400 and the minimums total 150. Ratio = (300−150)/(400−150) = 0.6, so the widths become
		/// 110, 110 and 80, summing to 300. neededWidth reports the pre-shrink sum.
		/// </summary>
		private double[] FactorWidths(
			double availableWidth,
			bool doRounding,
			ChildInfo[] desiredSizes,
			double minTabSize,
			double maxTabSize,
			double minSelTabSize,
			out double neededWidth,
			out double neededHeight)
		{
			var finalWidths = new double[desiredSizes.Length];
			neededWidth = 0.0;
			neededHeight = 0.0;
			// We need to do some raster work - we may also need to recompute
			// maxTabSize so that there is enough room to display all the selected tabs
			double totalNonNeededWidth = 0.0;
			int selectedIndex = -1;
			for (int i = 0; i < desiredSizes.Length; i++)
			{
				var childInfo = desiredSizes[i];
				var desiredSize = desiredSizes[i].DesiredSize;
				neededHeight = Math.Max(neededHeight, desiredSize.Height);

				var isSelected = GetIsSelected(childInfo.Child);
				double childWMin = childInfo.GetMinWidth(minTabSize);
				double childWFinal = GetEffectiveChildSizeCeiling(
				desiredSize.Width,
				isSelected,
				childWMin,
				childInfo.GetMaxWidth(maxTabSize),
				childInfo.GetMinWidth(minSelTabSize));

				neededWidth += childWFinal;
				finalWidths[i] = childWFinal;

				if (isSelected)
				{
					selectedIndex = i;
				}
				else
				{
					// Only non-selected tabs contribute their minimum to the fixed part, because
					// the selected tab is removed as a whole below.
					totalNonNeededWidth += childWMin;
				}
			}

			if (neededWidth > availableWidth)
			{
				//Compute final sizes
				double totalNeededWidth = neededWidth - totalNonNeededWidth;
				double remainingAvailableWidth = availableWidth - totalNonNeededWidth;

				if (selectedIndex >= 0)
				{
					var selWidth = finalWidths[selectedIndex];
					totalNeededWidth -= selWidth;
					// Clamped at 0, so a selected tab wider than the available space leaves the
					// others at their minimums (ratio 0) instead of going negative.
					remainingAvailableWidth = Math.Max(0.0, remainingAvailableWidth - selWidth);
				}

				// When every non-selected tab already sits at its minimum, nothing can shrink, and
				// the widths stay as computed even though they overflow.
				if (totalNeededWidth > 0.0)
				{
					var ratio = remainingAvailableWidth / totalNeededWidth;
					var remainingW = remainingAvailableWidth;

					for (int i = 0; i < finalWidths.Length; i++)
					{
						if (i != selectedIndex)
						{
							var childw = desiredSizes[i].GetMinWidth(minTabSize);
							var extraneededw = (finalWidths[i] - childw) * ratio;
							// Floors at 0 in case the ratio makes the extra width negative.
							finalWidths[i] = Math.Max(0.0, childw + extraneededw);
							remainingW -= extraneededw;
						}
					}

					//Put additional rounding errors into the first non-selected
					//tab so the selected tab keeps its width.
					if (remainingW > 0.0)
					{
						for (int i = 0; i < finalWidths.Length; i++)
						{
							if (i != selectedIndex)
							{
								finalWidths[i] += remainingW;
								break;
							}
						}
					}
				}
			}

			return finalWidths;
		}

		/// <summary>
		/// Convenience overload for arrange, which needs only the widths and discards the totals.
		/// </summary>
		private double[] FactorWidths(
			double availableWidth,
			bool doRounding,
			ChildInfo[] desiredSizes,
			double minTabSize,
			double maxTabSize,
			double minSelTabSize)
		{
			double totalWidth;
			double totalHeight;
			return FactorWidths(
				availableWidth, doRounding,
				desiredSizes, minTabSize, maxTabSize, minSelTabSize,
				out totalWidth, out totalHeight);
		}

		/// <summary>
		/// Clamps size to maxSize first, then raises it to the minimum. If minimum and maximum
		/// conflict, the minimum wins. A selected tab's floor is the larger of minSize and
		/// minSelSize. Example: size 200, max 150, min 50, selected with minSel 160 gives 160.
		/// </summary>
		private double GetEffectiveChildSize(
			double size,
			bool isSelected,
			double minSize,
			double maxSize,
			double minSelSize = Double.NaN)
		{
			var effMinSize = minSize;

			// a selected tab is at least as wide as the minimum selected size
			if (isSelected && !Double.IsNaN(minSelSize))
			{
				effMinSize = Math.Max(effMinSize, minSelSize);
			}

			return Math.Max(effMinSize, Math.Min(maxSize, size));
		}

		private double GetEffectiveChildSizeCeiling(
			double size,
			bool isSelected,
			double minSize,
			double maxSize,
			double minSelSize)
		{
			return Math.Ceiling(GetEffectiveChildSize(
				size, isSelected, minSize, maxSize, minSelSize));
		}

		/// <summary>
		/// Starts from availableSize / count, clamped and capped at sharedSize. If that is below
		/// the selected minimum while some tab is selected, the selected tab's minimum is reserved
		/// and the rest is split among the others. Example: width 300, 3 tabs, shared 120, min 50,
		/// minSel 110. 300/3 = 100 &lt; 110, so the result is (300−110)/2 = 95. The selected tab
		/// later becomes 110 via GetEffectiveChildSize, giving a total of 300.
		/// </summary>
		private double GetEffectiveSharedTabSize(
			double availableSize,
			UIElementCollection children,
			double sharedSize,
			double minSize,
			double maxSize,
			double minSelSize)
		{
			int count = children.Count;
			if (count <= 0)
			{
				return 0;
			}

			double effSize = Math.Min(
				sharedSize,
				GetEffectiveChildSize(availableSize / count, false, minSize, maxSize));
			if (effSize < minSelSize && GetIsAnySelected(children))
			{
				count--;

				if (count > 0)
				{
					effSize = Math.Min(
						sharedSize,
						GetEffectiveChildSize((availableSize - minSelSize) / count, false, minSize, maxSize));
				}
				else
				{
					// A single selected tab leaves no other tabs to size, so the common width
					// becomes 0 and the selected tab relies on its own minimum.
					effSize = 0.0;
				}
			}

			return effSize;
		}

		/// <summary>
		/// With a null availableSize the children are not measured, and their current DesiredSize
		/// is captured as is. Null children are dropped and the array is compacted, so result
		/// indices line up with non-null children only.
		/// </summary>
		private static ChildInfo[] MeasureChildren(UIElementCollection children, Size? availableSize)
		{
			ChildInfo[] result = new ChildInfo[children.Count];
			int index = 0;
			for (int i = 0; i < result.Length; i++)
			{
				var child = children[i];
				if (child != null)
				{
					if (availableSize != null)
					{
						child.Measure(availableSize.Value);
					}

					result[index] = new ChildInfo(child);
					index++;
				}
			}

			if (index < result.Length)
			{
				//we found a null
				ChildInfo[] finalSizes = new ChildInfo[index];
				Array.Copy(result, finalSizes, index);
				return finalSizes;
			}
			return result;
		}

		private static ChildInfo[] GetDesiredSizes(UIElementCollection children)
			=> MeasureChildren(children, null);

		private static double TrySnapWidthToPixels(bool useRounding, double width)
		{
			return (useRounding) ? PixelConverter.SnapWidthToPixels(width) : width;
		}
		private static double TrySnapHeightToPixels(bool useRounding, double height)
		{
			return (useRounding) ? PixelConverter.SnapHeightToPixels(height) : height;
		}

		/// <summary>
		/// Recognises selection only on these item container types. Any other element counts as not
		/// selected.
		/// </summary>
		private static bool GetIsSelected(object childItem)
		{
			switch (childItem)
			{
				case ListViewItem listViewItem:
					return listViewItem.IsSelected;
				case ListBoxItem listboxItem:
					return listboxItem.IsSelected;
				case DataGridRow dataGridRow:
					return dataGridRow.IsSelected;
				case DataGridCell dataGridCell:
					return dataGridCell.IsSelected;
				case TreeViewItem treeViewItem:
					return treeViewItem.IsSelected;
			}
			return false;
		}

		private static bool GetIsAnySelected(UIElementCollection children)
		{
			if (children != null && children.Count > 0)
			{
				foreach (var child in children)
				{
					if (GetIsSelected(child))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Per-child snapshot of the element and its own MinWidth/MaxWidth, combined with the
		/// panel-wide limits. Non-FrameworkElement children have no own limits.
		/// </summary>
		private struct ChildInfo
		{
			public readonly UIElement Child;
			public readonly double? MinWidth;
			public readonly double? MaxWidth;
			public Size DesiredSize => Child.DesiredSize;

			public ChildInfo(UIElement child)
			{
				Child = child;
				if (child is FrameworkElement child2)
				{
					MinWidth = child2.MinWidth.NullIfNaN();
					MaxWidth = child2.MaxWidth.NullIfNaN();
				}
				else
				{
					MinWidth = null;
					MaxWidth = null;
				}
			}

			/// <summary>
			/// A missing own minimum counts as 0 and a missing own maximum as positive infinity.
			/// The panel limit therefore decides unless the element's own limit is stricter.
			/// </summary>
			public double GetMinWidth(double minTabWidth) => Math.Max(minTabWidth, MinWidth.GetValueOrDefault());
			public double GetMaxWidth(double maxTabWidth) => Math.Min(maxTabWidth, MaxWidth.GetValueOrDefault(Double.PositiveInfinity));
		}
	}
}
