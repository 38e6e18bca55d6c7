using System.Windows;
using System.Windows.Controls;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls {
	/// <summary>
	/// Custom panel designed to wrap children into components with the same height as parent component.
	/// </summary>
	public class ColumnWrapPanel: WrapPanel {
		/// <summary>
		/// Dependency property for the <see cref="TargetHeight"/>.
		/// </summary>
		public static DependencyProperty TargetHeightProperty;

		/// <summary>
		/// Constructor. Initializes dependency properties.
		/// </summary>
		static ColumnWrapPanel() {
			new PropertyHelper<ColumnWrapPanel>().Register<double?>(ref TargetHeightProperty, nameof(TargetHeight), FrameworkPropertyMetadataOptions.AffectsMeasure);
		}
		/// <summary>
		/// Gets or sets the target height of the panel.
		/// </summary>
		public double? TargetHeight {
			get {
				return GetValue(TargetHeightProperty) as double?;
			}
			set {
				SetValue(TargetHeightProperty, value);
			}
		}

		/// <summary>
		/// Whether the value is valid.
		/// </summary>
		private static bool _checkDouble(double dc) {
			return (int)dc > 0 && !double.IsNaN(dc) && !double.IsInfinity(dc);
		}

		/// <summary>
		/// Measure layout.
		/// </summary>
		protected override Size MeasureOverride(Size constraint) {
			// Get size for the children.
			Size childSize = base.MeasureOverride(constraint);
			int childCount = InternalChildren.Count;
			if(childCount == 0) {
				// No needs for recalculation.
				return childSize;
			}
			// Check constraints.
			double width = constraint.Width;
			if(!_checkDouble(width)) {
				// No needs for recalculaion.
				return childSize;
			}
			double itemWidth = ItemWidth;
			if(!_checkDouble(itemWidth)) {
				// No needs for recalculaion.
				return childSize;
			}
			if(width <= 2 * itemWidth) {
				// The place is too small for two columns.
				return childSize;
			}
			double height = constraint.Height;
			if(double.IsInfinity(height)) {
				// No height constraint provided.
				// Calculate the height of the remaining panel.
				var scroller = this.FindVisualParent<ScrollViewer>();
				if(scroller == null) {
					return childSize;
				}
				double scrollerHeight = scroller.ActualHeight;
				if(!_checkDouble(scrollerHeight)) {
					return childSize;
				}
				
				var panelRelativePos = this.TranslatePoint(new Point(), scroller);
				height = scrollerHeight - panelRelativePos.Y;
				if((int)height <= 0) {
					// No space available.
					return childSize;
				}
			}
			UIElement firstChild = Children[0];
			firstChild.Measure(constraint);
			var firstChildSize = firstChild.DesiredSize;
			// All children should be the same. DesiredSize is not a real thing for WrapPanel.
			double itemHeight = firstChildSize.Height;
			if(!_checkDouble(itemHeight)) {
				return childSize;
			}
			// Calculate fit values.
			int fitColumns = System.Math.Max(1, (int)width / (int)itemWidth); // How many columns would fit if only width is important.
			int fitRows = System.Math.Max(1, (int)height / (int)itemHeight);  // How many rows would fit if only height is important.
			int fitRowsReal = System.Math.Min(fitRows, System.Math.Min(Children.Count, 3)); // How many rows would fit in reality.
			double fitHeight = fitRowsReal * itemHeight;
			double neededRows = System.Math.Ceiling(childCount / (double)fitColumns); // How many rows are needed to hold all children.
			int realRows = System.Math.Max(fitRowsReal, (int)neededRows);
			// Get the height the panel will be consuming: minimum is fit height.
			double realHeight = System.Math.Max(realRows * itemHeight, fitHeight);
			// The panel consumes the constrained width. No space is returned, because items are aligned and stretched.
			double realWidth = width;
			return new Size(realWidth, realHeight);
		}
	}
}
