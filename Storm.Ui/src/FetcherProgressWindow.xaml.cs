using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Storm.Ui
{
    /// <summary>
    /// Runs a fetch from the server behind a modal progress dialog that can cancel it.
    /// </summary>
    public partial class FetcherProgressWindow : Window
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private FetcherOperationResult _result = new FetcherOperationResult.Canceled();
        private bool _finished;

        private FetcherProgressWindow()
        {
            InitializeComponent();
        }

        public static FetcherOperationResult Run(Func<IProgress<FetcherProgress>, CancellationToken, Task> fetch)
        {
            return Run(null, fetch);
        }

        /// <summary>
        /// Shows the dialog until <paramref name="fetch"/> ends: Success, Canceled (by the user), or Error with its exception.
        /// </summary>
        public static FetcherOperationResult Run(Window owner, Func<IProgress<FetcherProgress>, CancellationToken, Task> fetch)
        {
            var window = new FetcherProgressWindow { Owner = owner };
            window.Loaded += async (sender, args) =>
            {
                try
                {
                    await fetch(new Progress<FetcherProgress>(window.OnProgress), window._cancellation.Token);
                    window._result = new FetcherOperationResult.Success();
                }
                catch (OperationCanceledException)
                {
                    window._result = new FetcherOperationResult.Canceled();
                }
                catch (Exception ex)
                {
                    window._result = new FetcherOperationResult.Error(ex);
                }

                window._finished = true;
                window.Close();
            };
            window.ShowDialog();
            return window._result;
        }

        private void OnProgress(FetcherProgress progress)
        {
            if (!string.IsNullOrEmpty(progress.Stage))
                _stage.Text = progress.Stage;
            _progress.IsIndeterminate = progress.Progress == FetcherProgress.INDETERMINATE_PROGRESS;
            if (!_progress.IsIndeterminate)
                _progress.Value = progress.Progress;
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            _cancelButton.IsEnabled = false;
            _cancellation.Cancel();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_finished) return;
            // closing the window cancels the fetch; it closes once the fetch has stopped
            e.Cancel = true;
            _cancelButton.IsEnabled = false;
            _cancellation.Cancel();
        }
    }
}
