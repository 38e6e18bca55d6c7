/*
 * Code-behind for a WPF settings dialog that binds its XAML to its own dependency properties for
 * server address, scheme, port and a second address. Changing the scheme switches whether port
 * configuration is shown and sets a matching default port. The Done button closes the dialog with
 * a true result, and hyperlinks open through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Storm.Ui
{
	public partial class ConnectivitySettings
	{
		/// <summary>
		/// The scheme change handler matches exactly these four strings; setting any other scheme
		/// value throws InvalidOperationException from that handler.
		/// </summary>
		public const string SSL = "SSL";
		public const string Binary = "Binary";
		public const string HTTP = "HTTP";
		public const string HTTPS = "HTTPS";

		public static readonly string[] ConnectionSchemes = {SSL, Binary, HTTP, HTTPS};

		/// <summary>
		/// Registered read-only so only this class can change it, through this key; it starts as
		/// true.
		/// </summary>
		private static readonly DependencyPropertyKey __showPortConfigurationPropertyKey = DependencyProperty.RegisterReadOnly(
				"ShowPortConfiguration", typeof(bool), typeof(ConnectivitySettings),
				new PropertyMetadata(true));

		public static readonly DependencyProperty ShowPortConfigurationProperty =
				__showPortConfigurationPropertyKey.DependencyProperty;

		/// <summary>
		/// ValidateUrl rejects any value that is not a string or that Uri.TryCreate cannot parse,
		/// and WPF then refuses the assignment with an exception.
		/// </summary>
		public static readonly DependencyProperty AvalancheAddressProperty = DependencyProperty.Register(
				"AvalancheAddress", typeof(string), typeof(ConnectivitySettings),
				new FrameworkPropertyMetadata(string.Empty),
				ValidateUrl);

		public static readonly DependencyProperty ServerAddressProperty = DependencyProperty.Register(
			"ServerAddress", typeof(string), typeof(ConnectivitySettings),
			new FrameworkPropertyMetadata(string.Empty),
			ValidateUrl);

		/// <summary>
		/// The empty default is not a known scheme, but the change callback runs only when the
		/// value changes, so the default itself never reaches the scheme handler.
		/// </summary>
		public static readonly DependencyProperty ServerSchemeProperty = DependencyProperty.Register(
			"ServerScheme", typeof(string), typeof(ConnectivitySettings),
			new FrameworkPropertyMetadata(string.Empty, OnServerSchemeChanged));

		public static readonly DependencyProperty ServerPortProperty = DependencyProperty.Register(
			"ServerPort", typeof(ushort?), typeof(ConnectivitySettings),
			new FrameworkPropertyMetadata());

		public ConnectivitySettings()
		{
			InitializeComponent();

			// ReSharper disable once MergeConditionalExpression
			// ReSharper disable once RedundantCast
			DataContext = (DependencyObject) this;
		}

		public ushort? ServerPort
		{
			get => (ushort?) GetValue(ServerPortProperty);
			set => SetValue(ServerPortProperty, value);
		}

		public bool ShowPortConfiguration
		{
			get => (bool) GetValue(ShowPortConfigurationProperty);
			private set => SetValue(__showPortConfigurationPropertyKey, value);
		}

		public string AvalancheAddress
		{
			get => (string) GetValue(AvalancheAddressProperty);
			set => SetValue(AvalancheAddressProperty, value);
		}

		public string ServerAddress
		{
			get => (string) GetValue(ServerAddressProperty);
			set => SetValue(ServerAddressProperty, value);
		}

		public string ServerScheme
		{
			get => (string) GetValue(ServerSchemeProperty);
			set => SetValue(ServerSchemeProperty, value);
		}

		/// <summary>
		/// For example, SSL shows the port field and sets 443, Binary shows it with 6487, and HTTP
		/// or HTTPS hide it and clear the port to null.
		/// </summary>
		private void OnServerSchemeChanged(string newValue)
		{
			(bool showPort, ushort? serverPort) = newValue switch
			{
				SSL => (true, (ushort?) 443),
				Binary => (true, (ushort?) 6487),
				HTTP => (false, null),
				HTTPS => (false, null),
				_ => throw new InvalidOperationException("Unknown scheme " + newValue)
			};

			ShowPortConfiguration = showPort;
			ServerPort = serverPort;
		}

		private void OnDoneClicked(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private static bool ValidateUrl(object value)
		{
			string stringValue = value as string;
			return stringValue != null && Uri.TryCreate(stringValue, UriKind.RelativeOrAbsolute, out _);
		}

		/// <summary>
		/// The static callback WPF requires only forwards the new value to the instance handler.
		/// </summary>
		private static void OnServerSchemeChanged(DependencyObject sender,
			DependencyPropertyChangedEventArgs e)
		{
			var typedSender = (ConnectivitySettings) sender;
			typedSender.OnServerSchemeChanged((string) e.NewValue);
		}

		private void OnHyperlinkNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Opens the link with the shell and disposes the returned process handle at once; the
			// null check covers the case where no process handle comes back.
			Process.Start(e.Uri.ToString())?.Dispose();
		}
	}
}
