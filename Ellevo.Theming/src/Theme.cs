using System.Windows.Media;

namespace Ellevo.Theming
{
	/// <summary>
	/// The values of the UI theme. Every category class is a nested class, every value an
	/// auto-property whose backing field ThemeLoader fills from the embedded Theme.xml; colours
	/// start transparent and are updated in place. The first read of any category loads the file.
	/// </summary>
	public static class Theme
	{
		static Theme()
		{
			ThemeLoader.LoadTheme(typeof(Theme).Assembly.GetManifestResourceStream("Ellevo.Theming.Theme.xml"));
		}

		/// <summary>
		/// Runs the static constructor above, once.
		/// </summary>
		internal static void EnsureLoaded()
		{
		}

		public static ColorNode ActiveElement { get; } = Colors.Transparent;

		public static ColorNode DimForeground { get; } = Colors.Transparent;

		/// <summary>
		/// Relative height at which a drop-down's vertical gradient reaches its bottom colour.
		/// </summary>
		public static double DropDownGradientIntrusion { get; private set; }

		public static class ButtonElement
		{
			static ButtonElement() => EnsureLoaded();

			public static ColorNode ToggledBackground { get; } = Colors.Transparent;
		}

		public static class InputElement
		{
			static InputElement() => EnsureLoaded();

			public static ColorNode Foreground { get; } = Colors.Transparent;

			public static ColorNode Background { get; } = Colors.Transparent;
		}

		public static class Menu
		{
			static Menu() => EnsureLoaded();

			public static ColorNode Border { get; } = Colors.Transparent;
		}

		public static class TextHighlighting
		{
			static TextHighlighting() => EnsureLoaded();

			public static ColorNode Primary { get; } = Colors.Transparent;

			public static ColorNode PrimaryCounter { get; } = Colors.Transparent;

			public static ColorNode Secondary { get; } = Colors.Transparent;

			public static ColorNode SecondaryCounter { get; } = Colors.Transparent;
		}

		/// <summary>
		/// Tick colours of price grids on dark backgrounds; <see cref="Light"/> holds those for light ones.
		/// </summary>
		public static class PriceGrid
		{
			static PriceGrid() => EnsureLoaded();

			public static ColorNode UpTickBackground { get; } = Colors.Transparent;

			public static ColorNode UpTickForeground { get; } = Colors.Transparent;

			public static ColorNode DownTickBackground { get; } = Colors.Transparent;

			public static ColorNode DownTickForeground { get; } = Colors.Transparent;

			public static class Light
			{
				static Light() => EnsureLoaded();

				public static ColorNode UpTickBackground { get; } = Colors.Transparent;

				public static ColorNode UpTickForeground { get; } = Colors.Transparent;

				public static ColorNode DownTickBackground { get; } = Colors.Transparent;

				public static ColorNode DownTickForeground { get; } = Colors.Transparent;
			}
		}
	}
}
