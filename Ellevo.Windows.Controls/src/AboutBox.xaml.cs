/*
 * Sets up an About window whose XAML binds to the window's own dependency properties. These hold
 * images, product text, version strings, the text block's margin and alignment, and a bit-version
 * string. Callers fill the properties before showing the window, and the close button dismisses
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Ellevo;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
	public partial class AboutBox : Window
	{
		/// <summary>
		/// Each field stays null until the static constructor assigns it through the helper's ref
		/// parameter.
		/// </summary>
		public static readonly DependencyProperty BackgroundImageProperty;
		public static readonly DependencyProperty CompanyLogoProperty;
		public static readonly DependencyProperty ProductLogoProperty;
		public static readonly DependencyProperty ProductNameProperty;
		public static readonly DependencyProperty VersionProperty;
		public static readonly DependencyProperty CopyrightProperty;
		public static readonly DependencyProperty AboutTextMarginProperty;
		public static readonly DependencyProperty AboutTextAlignmentProperty;
		public static readonly DependencyProperty BitVersionProperty;

		public AboutBox()
		{
			// DataContext is set to the window before InitializeComponent, so bindings created
			// while the markup loads already resolve against these properties.
			DataContext = this;
			InitializeComponent();
		}

		/// <summary>
		/// Registers every property with AboutBox as owner. Each Register call returns the helper
		/// that the next call continues with, so the chain order matches the field order.
		/// </summary>
		static AboutBox()
		{
			var ph = new PropertyHelper<AboutBox>();
			ph = ph.Register<ImageSource>(ref BackgroundImageProperty, nameof(BackgroundImage));
			ph = ph.Register<ImageSource>(ref CompanyLogoProperty, nameof(CompanyLogo));
			ph = ph.Register<ImageSource>(ref ProductLogoProperty, nameof(ProductLogo));
			ph = ph.Register<string>(ref ProductNameProperty, nameof(ProductName));
			ph = ph.Register<string>(ref VersionProperty, nameof(Version));
			ph = ph.Register<string>(ref CopyrightProperty, nameof(Copyright));
			ph = ph.Register<Thickness>(ref AboutTextMarginProperty, nameof(AboutTextMargin));
			ph = ph.Register<HorizontalAlignment>(ref AboutTextAlignmentProperty, nameof(AboutTextAlignment));
			// The last call's return value is not needed, so it is not reassigned.
			ph.Register<string>(ref BitVersionProperty, nameof(BitVersion));
		}

		public string BitVersion
		{
			get { return (string)GetValue(BitVersionProperty); }
			set { SetValue(BitVersionProperty, value); }
		}

		public ImageSource BackgroundImage
		{
			get { return (ImageSource)GetValue(BackgroundImageProperty); }
			set { SetValue(BackgroundImageProperty, value); }
		}

		public ImageSource CompanyLogo
		{
			get { return (ImageSource)GetValue(CompanyLogoProperty); }
			set { SetValue(CompanyLogoProperty, value); }
		}

		public ImageSource ProductLogo
		{
			get { return (ImageSource)GetValue(ProductLogoProperty); }
			set { SetValue(ProductLogoProperty, value); }
		}

		public string ProductName
		{
			get { return (string)GetValue(ProductNameProperty); }
			set { SetValue(ProductNameProperty, value); }
		}

		public string Version
		{
			get { return (string)GetValue(VersionProperty); }
			set { SetValue(VersionProperty, value); }
		}

		public string Copyright
		{
			get { return (string)GetValue(CopyrightProperty); }
			set { SetValue(CopyrightProperty, value); }
		}

		public Thickness AboutTextMargin
		{
			get { return (Thickness)GetValue(AboutTextMarginProperty); }
			set { SetValue(AboutTextMarginProperty, value); }
		}

		public HorizontalAlignment AboutTextAlignment
		{
			get { return (HorizontalAlignment)GetValue(AboutTextAlignmentProperty); }
			set { SetValue(AboutTextAlignmentProperty, value); }
		}

		/// <summary>
		/// Closes the window when its close button raises Click.
		/// </summary>
		private void OnCloseButtonClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
