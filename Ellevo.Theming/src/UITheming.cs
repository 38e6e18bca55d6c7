using Ellevo.Presentation;


namespace Ellevo.Theming
{
	/// <summary>
	/// Holds UI text settings shared by the whole process.
	/// </summary>
	public static class UITheming
	{
		/// <summary>
		/// Currently used text converter for all locales  (default: upper-case all letters).
		/// </summary>
		public static ITextCasingConverter TextCasingConverter { get; set; } = AllLettersUppercase.Default;
	}
}
