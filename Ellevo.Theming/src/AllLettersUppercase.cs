using System.Globalization;

namespace Ellevo.Theming
{
	public sealed class AllLettersUppercase : ITextCasingConverter
	{
		public static AllLettersUppercase Default { get; } = new AllLettersUppercase();

		public string Convert(string text, CultureInfo culture) => text?.ToUpper(culture ?? CultureInfo.CurrentCulture);
	}
}
