using System.ComponentModel;
using System.Windows;
using Ellevo.Data;
using Ellevo.Windows.Controls.Data;

namespace Storm.DataSource
{
	/// <summary>
	/// Shows the progress of a password change and closes when it ends: <see cref="Window.DialogResult"/> is true once the
	/// password is changed, false when the change failed.
	/// </summary>
	public class PasswordChangeProgressDisplay : Window
	{
		private readonly SynchronizationStatusDisplay _display = new SynchronizationStatusDisplay { Margin = new Thickness(12) };
		private PasswordChangeResult _statusSource;

		public PasswordChangeProgressDisplay()
		{
			Title = "Changing password";
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			Content = _display;
			Loaded += (s, e) => OnStatusChanged(null, null);
		}

		public PasswordChangeResult StatusSource
		{
			get => _statusSource;
			set
			{
				if (_statusSource != null)
					_statusSource.PropertyChanged -= OnStatusChanged;
				_statusSource = value;
				_display.StatusSource = value;
				if (_statusSource != null)
					_statusSource.PropertyChanged += OnStatusChanged;
			}
		}

		private void OnStatusChanged(object sender, PropertyChangedEventArgs e)
		{
			Dispatcher.BeginInvoke(() =>
			{
				if (!IsLoaded || _statusSource == null)
					return;
				if (_statusSource.Status == SynchronizationStatus.Stable)
					DialogResult = _statusSource.Result == true;
				else if (_statusSource.Status == SynchronizationStatus.Error)
					DialogResult = false;
			});
		}
	}
}
