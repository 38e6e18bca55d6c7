/*
 * Lays out tab containers and marks which ones overflow. When the panel hosts items, it measures
 * the children in the order given by TabBarSelector.TabArranger and flags each child as overflowed
 * once the running length passes the available extent. If the selected tab falls past that point,
 * earlier tabs are overflowed instead so the selected tab stays in. Flags go both to the arranger
 * and to an attached property on the child, and HasOverflowItems is set on the templated parent.
 * Arrange places the children end to end in the same order, by desired size, with a gap after each
 * child that is not collapsed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
	/// <summary>
	/// TabBarPanel, which manages the visibility of TabItems in TabBar.
	/// </summary>
	public class TabBarPanel : StackPanel
	{
		/// <summary>
		/// Minimum length (invisible, 0-width/height).
		/// </summary>
		internal double MinLength
		{
			get; private set;
		}

		/// <summary>
		/// Maximum length (use all items).
		/// </summary>
		internal double MaxLength
		{
			get; private set;
		}

		/// <summary>
		/// Updates the arranger's flag for the index and the child's attached flag together, so the
		/// two always agree.
		/// </summary>
		private void SetChildIsOverflowed( UIElement child, int childIndex, bool isOverflowed )
		{
			TabBarSelector.TabArranger.SetIsOverflowed( childIndex, isOverflowed );
			TabBarSelector.SetIsOverflowItem( child, isOverflowed );
		}

		/// <summary>
		/// Returns True if some Items are overflowed.
		/// </summary>
		private bool MeasureGeneratedItems( Size constraint, bool horizontal, double maxExtent, ref Size panelDesiredSize )
		{
			var overflow = false;
			var isOverflowSwitched = false;

			// One gap is subtracted from the width before the children are measured, but only when
			// the width is larger than the gap, so the constraint never goes negative; height is
			// left as it is.
			if( constraint.Width > TabBarSelector.TabGapSize )
			{
				constraint.Width -= TabBarSelector.TabGapSize;
			}

			var children = InternalChildren;
			var normalItemEnumeration = TabBarSelector.TabArranger.ArrangeOrder( false );
			foreach( var normalIndex in normalItemEnumeration )
			{
				var normalItem = children[ normalIndex ];

				if( !overflow )
				{
					SetChildIsOverflowed( normalItem, normalIndex, false );

					normalItem.Measure( constraint );
					var normalItemDesiredSize = normalItem.DesiredSize;

					double normalItemTotalExtent;
					if( horizontal )
					{
						// Each child's length includes one gap. Example: children 100 wide, gap 2,
						// extent 250: totals are 102, then 204, then 306, which is over 250, so
						// overflow starts at the third child.
						normalItemDesiredSize.Width += TabBarSelector.TabGapSize;

						normalItemTotalExtent = normalItemDesiredSize.Width + panelDesiredSize.Width;
					}
					else
					{
						normalItemDesiredSize.Height += TabBarSelector.TabGapSize;

						normalItemTotalExtent = normalItemDesiredSize.Height + panelDesiredSize.Height;
					}

					// Once set, overflow stays true, so every later child skips the measure and is
					// handled by the overflow branch below.
					if( normalItemTotalExtent > maxExtent )
					{
						overflow = true;
					}

					if( !overflow )
					{
						if( horizontal )
						{
							panelDesiredSize.Width += normalItemDesiredSize.Width;
							panelDesiredSize.Height = Math.Max( panelDesiredSize.Height, normalItemDesiredSize.Height );
						}
						else
						{
							panelDesiredSize.Width = Math.Max( panelDesiredSize.Width, normalItemDesiredSize.Width );
							panelDesiredSize.Height += normalItemDesiredSize.Height;
						}
					}
				}

				if( overflow )
				{
					isOverflowSwitched = true;
					var selectedIndex = TabBarSelector.SelectedIndex;
					// If the selected tab comes after overflow began, it is measured and added
					// anyway, and then children are taken off along the reversed
					// OverflowOrder(true) until the length fits. Example: 204 plus 102 gives 306;
					// removing one 102-wide child brings it back to 204.
					if( ( selectedIndex >= 0 ) && ( normalItem == children[ selectedIndex ] ) )
					{
						SetChildIsOverflowed( normalItem, normalIndex, false );

						normalItem.Measure( constraint );
						var normalItemDesiredSize = normalItem.DesiredSize;
						if( horizontal )
						{
							normalItemDesiredSize.Width += TabBarSelector.TabGapSize;
							panelDesiredSize.Width += normalItemDesiredSize.Width;
						}
						else
						{
							normalItemDesiredSize.Height += TabBarSelector.TabGapSize;
							panelDesiredSize.Height += normalItemDesiredSize.Height;
						}
						var overflowOrder = TabBarSelector.TabArranger.OverflowOrder( true ).Reverse();

						foreach( var overflowIndex in overflowOrder )
						{
							if( ( horizontal ? panelDesiredSize.Width : panelDesiredSize.Height ) <= maxExtent )
								break;
							normalItem = children[ overflowIndex ];
							normalItemDesiredSize = normalItem.DesiredSize;

							if( horizontal )
							{
								normalItemDesiredSize.Width += TabBarSelector.TabGapSize;
								// Clamped at zero so removing children can never make the desired
								// length negative.
								panelDesiredSize.Width = Math.Max( panelDesiredSize.Width - normalItemDesiredSize.Width, 0 );
							}
							else
							{
								normalItemDesiredSize.Height += TabBarSelector.TabGapSize;
								panelDesiredSize.Height = Math.Max( panelDesiredSize.Height - normalItemDesiredSize.Height, 0 );
							}

							SetChildIsOverflowed( normalItem, overflowIndex, true );
						}
					}
					else
					{
						SetChildIsOverflowed( normalItem, normalIndex, true );
					}
				}
			}
			// True when any child was reached after overflow began; it is never reset inside the
			// loop.
			return isOverflowSwitched;
		}

		/// <summary>
		/// Measures the children of a <see cref="TabBarPanel"/> to prepare for arranging them during the <see cref="FrameworkElement.ArrangeOverride"/> pass.
		/// </summary>
		/// <param name="constraint">Indicates an upper limit size that should not be exceeded.</param>
		/// <returns>The size needed for this panel</returns>
		protected override Size MeasureOverride( Size constraint )
		{
			var panelDesiredSize = new Size();
			// The overflow logic runs only when this panel hosts an ItemsControl's items;
			// otherwise it measures as a plain StackPanel.
			if( IsItemsHost )
			{
				var childConstraint = constraint;

				var horizontal = ( Orientation == Orientation.Horizontal );
				var maxExtent = horizontal ? constraint.Width : constraint.Height;

				var isOverflowSwitched = MeasureGeneratedItems( childConstraint, horizontal, maxExtent, ref panelDesiredSize );

				// MinLength and MaxLength both get the same measured length.
				MinLength = horizontal ? panelDesiredSize.Width : panelDesiredSize.Height;
				MaxLength = horizontal ? panelDesiredSize.Width : panelDesiredSize.Height;

				// Set through the property key; the null-conditional call skips this when the
				// templated parent is not a TabBarSelector.
				TabBarSelector?.SetValue( TabBarSelector.HasOverflowItemsPropertyKey, isOverflowSwitched );
			}
			else
			{
				panelDesiredSize = base.MeasureOverride( constraint );
			}
			// TabBarPanel's DesiredSize is the exact space that it's inner arranged.
			return panelDesiredSize;
		}

		/// <summary>
		/// Arranges the content of a <see cref="T:System.Windows.Controls.StackPanel" /> element.
		/// </summary>
		/// <param name="arrangeSize">The size that is used to arrange the content.</param>
		/// <returns>The <see cref="T:System.Windows.Size" /> that represents the arranged size of this <see cref="T:System.Windows.Controls.StackPanel" /> element and its child elements.</returns>
		protected override Size ArrangeOverride( Size arrangeSize )
		{
			var children = InternalChildren;

			var normalItemEnumeration = TabBarSelector.TabArranger.ArrangeOrder( false );

			var horizontal = ( Orientation == Orientation.Horizontal );
			// Starts at the origin with the full arrange size; only the position along the
			// orientation axis and the length change per child.
			var rc = new Rect( arrangeSize );
			var dStart = 0d;

			foreach( var normalIndex in normalItemEnumeration )
			{
				var normalItem = children[ normalIndex ];
				if( horizontal )
				{
					// dStart holds the previous child's length, and the gap is added after
					// arranging each child that is not collapsed. Example: widths 100 and 80, gap
					// 2: the first child is at X 0, then X becomes 2, then 102 for the second
					// child.
					rc.X += dStart;
					dStart = normalItem.DesiredSize.Width;
					rc.Width = dStart;
					// The cross-axis size is at least the arrange size, so shorter tabs stretch to
					// the panel height.
					rc.Height = Math.Max( arrangeSize.Height, normalItem.DesiredSize.Height );
				}
				else
				{
					rc.Y += dStart;
					dStart = normalItem.DesiredSize.Height;
					rc.Height = dStart;
					rc.Width = Math.Max( arrangeSize.Width, normalItem.DesiredSize.Width );
				}

				normalItem.Arrange( rc );
				if( normalItem.Visibility != Visibility.Collapsed )
				{
					if( horizontal )
					{
						rc.X += TabBarSelector.TabGapSize;
					}
					else
					{
						rc.Y += TabBarSelector.TabGapSize;
					}
				}
			}

			// Returns the full arrange size, whatever the total length of the children.
			return arrangeSize;
		}

		public TabBarSelector TabBarSelector => TemplatedParent as TabBarSelector;
	}
}
