using System.Globalization;

namespace Ellevo.Theming
{
	/// <summary>
	/// Changes the letter case of UI text.
	/// </summary>
	public interface ITextCasingConverter
	{
		string Convert(string text, CultureInfo culture);
	}
}
