/*
 * Declares attached properties that carry shared styling settings through the element tree:
 * colours, a palette, arrow appearance, column chooser visibility and text highlighting. All
 * except EnableTextHighlighting are registered with Inherits, so a value set on a container
 * reaches every descendant that has no value of its own. Each property has the usual static Get
 * and Set pair so it can be used from markup.
 */
using System.Windows;
using System.Windows.Media;
using QuadeRex;

namespace Ellevo.Presentation
{
	public static class StylingProperties
	{
		// Used to hide GridColumnsChooser button if there are no available columns to show
		public static readonly DependencyProperty ShowColumnChooserButtonProperty = DependencyProperty.RegisterAttached("ShowColumnChooserButton",
			typeof(bool), typeof(StylingProperties), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetShowColumnChooserButton(DependencyObject obj, bool value) => obj.SetValue(ShowColumnChooserButtonProperty, BooleanBoxes.Box(value));
		public static bool GetShowColumnChooserButton(DependencyObject obj) => (bool)obj.GetValue(ShowColumnChooserButtonProperty);

		/// <summary>
		/// Defaults to null, so an element gets no accent brush unless it or an ancestor sets one.
		/// </summary>
		public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.RegisterAttached("AccentBrush",
			typeof(Brush), typeof(StylingProperties), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetAccentBrush(DependencyObject obj, Brush value) => obj.SetValue(AccentBrushProperty, value);
		public static Brush GetAccentBrush(DependencyObject obj) => (Brush)obj.GetValue(AccentBrushProperty);

		/// <summary>
		/// Despite its name, this holds a Brush rather than a Color.
		/// </summary>
		public static readonly DependencyProperty ColorProperty = DependencyProperty.RegisterAttached("Color",
			typeof(Brush), typeof(StylingProperties), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetColor(DependencyObject obj, Brush color) => obj.SetValue(ColorProperty, color);
		public static Brush GetColor(DependencyObject obj) => (Brush)obj.GetValue(ColorProperty);

		/// <summary>
		/// A Color rather than a Brush, defaulting to LightBlue wherever no ancestor sets one.
		/// </summary>
		public static readonly DependencyProperty FocusColorProperty = DependencyProperty.RegisterAttached("FocusColor",
			typeof(Color), typeof(StylingProperties), new FrameworkPropertyMetadata(Colors.LightBlue, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetFocusColor(DependencyObject obj, Color color) => obj.SetValue(FocusColorProperty, color);
		public static Color GetFocusColor(DependencyObject obj) => (Color)obj.GetValue(FocusColorProperty);

		/// <summary>
		/// Ten colours used as the Palette default. Every element without its own value reads this
		/// same array instance, so writing into its items changes the palette everywhere; assign a
		/// new array through SetPalette for a local change.
		/// </summary>
		public static Color[] DefaultPalette { get; } = new[]
		{
			Color.FromRgb(217, 217, 217),
			Color.FromRgb(14, 141, 194),
			Color.FromRgb(190, 23, 23),
			Color.FromRgb(236, 147, 42),
			Color.FromRgb(106, 171, 23),
			Color.FromRgb(211, 101, 217),
			Color.FromRgb(118, 72, 154),
			Color.FromRgb(138, 212, 181),
			Color.FromRgb(173, 209, 111),
			Color.FromRgb(232, 223, 66)
		};

		public static readonly DependencyProperty PaletteProperty = DependencyProperty.RegisterAttached("Palette",
			typeof(Color[]), typeof(StylingProperties), new FrameworkPropertyMetadata(DefaultPalette, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetPalette(DependencyObject obj, Color[] palette) => obj.SetValue(PaletteProperty, palette);
		/// <summary>
		/// Returns the stored array itself, not a copy.
		/// </summary>
		public static Color[] GetPalette(DependencyObject obj) => (Color[])obj.GetValue(PaletteProperty);

		/// <summary>
		/// Registered without Inherits, so a value set on a container applies only to that element;
		/// its descendants still read the default true.
		/// </summary>
		public static readonly DependencyProperty EnableTextHighlightingProperty = DependencyProperty.RegisterAttached("EnableTextHighlighting",
			typeof(bool), typeof(StylingProperties), new FrameworkPropertyMetadata(true));

		public static void SetEnableTextHighlighting(DependencyObject obj, bool enableTextHighlighting) => obj.SetValue(EnableTextHighlightingProperty, enableTextHighlighting);
		public static bool GetEnableTextHighlighting(DependencyObject obj) => (bool)obj.GetValue(EnableTextHighlightingProperty);

		/// <summary>
		/// Down wherever no ancestor sets a direction.
		/// </summary>
		public static readonly DependencyProperty ArrowDirectionProperty = DependencyProperty.RegisterAttached("ArrowDirection",
			typeof(ArrowDirection), typeof(StylingProperties), new FrameworkPropertyMetadata(ArrowDirection.Down, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetArrowDirection(DependencyObject obj, ArrowDirection arrowDirection) => obj.SetValue(ArrowDirectionProperty, arrowDirection);
		public static ArrowDirection GetArrowDirection(DependencyObject obj) => (ArrowDirection)obj.GetValue(ArrowDirectionProperty);

		/// <summary>
		/// Inherited like the other arrow settings, so one value on a container shows or hides
		/// every arrow below it that has no own value.
		/// </summary>
		public static readonly DependencyProperty ArrowVisibilityProperty = DependencyProperty.RegisterAttached("ArrowVisibility",
			typeof(Visibility), typeof(StylingProperties), new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.Inherits));

		public static void SetArrowVisibility(DependencyObject obj, Visibility arrowVisibility) => obj.SetValue(ArrowVisibilityProperty, arrowVisibility);
		public static Visibility GetArrowVisibility(DependencyObject obj) => (Visibility)obj.GetValue(ArrowVisibilityProperty);

		/// <summary>
		/// Thickness takes left, top, right and bottom, so the default leaves 5 device-independent
		/// units on the arrow's right side only.
		/// </summary>
		public static readonly DependencyProperty ArrowMarginProperty = DependencyProperty.RegisterAttached("ArrowMargin",
			typeof(Thickness), typeof(StylingProperties), new FrameworkPropertyMetadata(new Thickness(0, 0, 5, 0), FrameworkPropertyMetadataOptions.Inherits));

		public static void SetArrowMargin(DependencyObject obj, Thickness arrowMargin) => obj.SetValue(ArrowMarginProperty, arrowMargin);
		public static Thickness GetArrowMargin(DependencyObject obj) => (Thickness)obj.GetValue(ArrowMarginProperty);
	}
}
