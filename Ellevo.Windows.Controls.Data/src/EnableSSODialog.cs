/*
 * Shows a fixed-size dialog that cannot be resized, maximized or minimized, and whose only
 * built-in action is the templated confirm button. The static constructor sets these defaults once
 * for the type. OnApplyTemplate then finds the button by its part name and hooks up its click.
 * Clicking it sets the static SSOConfig.UseSSO flag to true, sets DialogResult to true and closes
 * the window.
 */
using Ellevo.Data.TorriRix;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Ellevo.Windows.Controls.Data
{
	[TemplatePart(Name = SSOConfirmButtonName, Type = typeof(ButtonBase))]
	public class EnableSSODialog : WindowEx
	{
		static EnableSSODialog()
		{
			WidthProperty.OverrideMetadata(typeof(EnableSSODialog), new FrameworkPropertyMetadata(550.0));
			HeightProperty.OverrideMetadata(typeof(EnableSSODialog), new FrameworkPropertyMetadata(280.0));
			DisableMaximizeProperty.OverrideMetadata(typeof(EnableSSODialog), new FrameworkPropertyMetadata(true));
			DisableMinimizeProperty.OverrideMetadata(typeof(EnableSSODialog), new FrameworkPropertyMetadata(true));
			IsVerticalResizeDisabledProperty.OverrideMetadata(typeof(EnableSSODialog), new FrameworkPropertyMetadata(true));
			IsHorizontalResizeDisabledProperty.OverrideMetadata(typeof(EnableSSODialog), new FrameworkPropertyMetadata(true));
			// Points WPF at the style keyed by this type, whose template must supply the
			// PART_SSOConfirm button.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(EnableSSODialog), new FrameworkPropertyMetadata(typeof(EnableSSODialog)));
		}

		public EnableSSODialog() => WindowStartupLocation = WindowStartupLocation.CenterScreen;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// If the template has no ButtonBase with this name, the as-cast yields null and the
			// next line throws NullReferenceException.
			SSOConfirmButton = GetTemplateChild(SSOConfirmButtonName) as ButtonBase;
			SSOConfirmButton.Click += OnSSOClick;
		}

		void OnSSOClick(object sender, RoutedEventArgs e)
		{
			SSOConfig.UseSSO = true;
			// WPF accepts DialogResult only on a window opened with ShowDialog, which then returns
			// true.
			DialogResult     = true;
			Close();
		}

		ButtonBase SSOConfirmButton { get; set; }

		const string SSOConfirmButtonName = "PART_SSOConfirm";
	}
}
