namespace Ellevo.Windows.Controls.Data
{
	/// <summary>Single sign-on choice made in <see cref="EnableSSODialog"/>.</summary>
	public static class SSOConfig
	{
		public static bool UseSSO { get; set; }
	}
}
