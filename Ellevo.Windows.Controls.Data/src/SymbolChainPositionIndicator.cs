/*
 * Draws a small marker for a row's place in a quote chain: a 1-pixel vertical stem below, above or
 * on both sides, joined to a 7-pixel filled square, filled circle or ring. Changing ChainPosition
 * picks the shape and triggers a re-render. Foreground is added as an owner of the text foreground
 * property, so a value set on an ancestor flows down to it. The element has no visual children and
 * paints everything in OnRender at a fixed 7 by 9 desired size.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	public class SymbolChainPositionIndicator : FrameworkElement
	{
		private const double	__size = 7.0;
		private const double	__thickness = 2.0;
		/// <summary>
		/// A ring built once and frozen, then drawn for the Inner and Unknown positions.
		/// </summary>
		private static readonly PathGeometry	__hollowCircleGeometry;
		public static readonly DependencyProperty ChainPositionProperty;

		public static readonly DependencyProperty ForegroundProperty;

		public QuoteChainPosition ChainPosition
		{
			get
			{
				return (QuoteChainPosition)GetValue(ChainPositionProperty);
			}
			set
			{
				SetValue(ChainPositionProperty, value);
			}
		}

		public Brush? Foreground
		{
			get
			{
				return GetValue(ForegroundProperty) as Brush;
			}
			set
			{
				SetValue(ForegroundProperty, value);
			}
		}

		/// <summary>
		/// GetVisualChild returns null to match the zero child count.
		/// </summary>
		protected override int VisualChildrenCount => 0;
		static SymbolChainPositionIndicator()
		{
			ChainPositionProperty = DependencyProperty.Register("ChainPosition", typeof(QuoteChainPosition), typeof(SymbolChainPositionIndicator), new FrameworkPropertyMetadata(QuoteChainPosition.None, FrameworkPropertyMetadataOptions.AffectsRender));
			ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(SymbolChainPositionIndicator));
			double num = 3.5;
			double num2 = 1.5;

			// Two circles centred at (3.5, 3.5), each made of two half arcs: an outer one of
			// radius 3.5 and an inner one of radius 1.5. The path's default even-odd fill cuts out
			// the inner circle, leaving a ring 7 wide with a hole 3 wide.
			PathGeometry pathGeometry = new PathGeometry(new[]
			{
				new PathFigure
				(
					new Point(0, num),
					new PathSegment[]
					{
						new ArcSegment
							(new Point(7d, num), new Size(num, num), 90, true, SweepDirection.Clockwise, false),
						new ArcSegment
							(new Point(0, num), new Size(num, num), 90, true, SweepDirection.Clockwise, false)
					}, true
				),
				new PathFigure
				(
					new Point(2, num),
					new PathSegment[]
					{
						new ArcSegment
							(new Point(5, num), new Size(num2, num2), 90, true, SweepDirection.Clockwise, false),
						new ArcSegment
							(new Point(2, num), new Size(num2, num2), 90, true, SweepDirection.Clockwise, false)
					}, true
				)
			});
			__hollowCircleGeometry = pathGeometry;
			__hollowCircleGeometry.Freeze();
		}

		protected override Visual? GetVisualChild(int index)
		{
			return null;
		}

		/// <summary>
		/// The element asks for 7 by 9 whatever space is offered. At 9 pixels tall, the 7-pixel
		/// symbol sits one pixel in from the top and bottom, where the stems show.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			return new Size(7.0, 9.0);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// Uses the arranged size, which may differ from the measured 7 by 9.
			double width = base.RenderSize.Width;
			double height = base.RenderSize.Height;
			// The stem x is rounded down, and the symbol's left and top offsets centre a 7-pixel
			// box. Example: a 7 by 9 size gives a stem at x 3 and the symbol at (0, 1), spanning y
			// 1 to 8. The lower stem then spans y 7 to 9 and the upper stem y 0 to 2.
			double num = Math.Floor(width / 2.0);
			double num2 = Math.Round(0.5 * (width - 7.0));
			double num3 = Math.Round(0.5 * (height - 7.0));
			Brush? foreground = Foreground;
			switch (ChainPosition)
			{
			// Each stem overlaps the symbol by one pixel, so the two join without a gap.
			case QuoteChainPosition.AbsoluteFirst:
				drawingContext.DrawRectangle(foreground, null, new Rect(num, height - num3 - 1.0, 1.0, 1.0 + num3));
				drawingContext.DrawRectangle(foreground, null, new Rect(num2, num3, 7.0, 7.0));
				break;
			case QuoteChainPosition.First:
			{
				drawingContext.DrawRectangle(foreground, null, new Rect(num, height - num3 - 1.0, 1.0, 1.0 + num3));
				double num5 = 0.5 * __size;
				// A centre of stem x plus 0.5 lines the circle up with the middle of the 1-pixel
				// stem. With height 9 the centre is (3.5, 4.5).
				drawingContext.DrawEllipse(foreground, null, new Point(num + 0.5, Math.Floor(height / 2.0) + 0.5), num5, num5);
				break;
			}
			// Stems on both sides, with the ring translated to the symbol's top-left offset.
			case QuoteChainPosition.Inner:
				drawingContext.DrawRectangle(foreground, null, new Rect(num, height - num3 - 1.0, 1.0, 1.0 + num3));
				drawingContext.DrawRectangle(foreground, null, new Rect(num, 0.0, 1.0, 1.0 + num3));
				drawingContext.PushTransform(new TranslateTransform(num2, num3));
				drawingContext.DrawGeometry(foreground, null, __hollowCircleGeometry);
				drawingContext.Pop();
				break;
			case QuoteChainPosition.Last:
			{
				drawingContext.DrawRectangle(foreground, null, new Rect(num, 0.0, 1.0, 1.0 + num3));
				double num4 = 0.5 * __size;
				drawingContext.DrawEllipse(foreground, null, new Point(num + 0.5, Math.Floor(height / 2.0) + 0.5), num4, num4);
				break;
			}
			case QuoteChainPosition.AbosoluteLast:
				drawingContext.DrawRectangle(foreground, null, new Rect(num, 0.0, 1.0, 1.0 + num3));
				drawingContext.DrawRectangle(foreground, null, new Rect(num2, num3, 7.0, 7.0));
				break;
			// The ring is drawn alone, with no stems.
			case QuoteChainPosition.Unknown:
				drawingContext.PushTransform(new TranslateTransform(num2, num3));
				drawingContext.DrawGeometry(foreground, null, __hollowCircleGeometry);
				drawingContext.Pop();
				break;
			case QuoteChainPosition.None:
				break;
			}
		}
	}
}
