/*
 * Shows a modal dialog while an asynchronous operation runs and closes it from a thread-pool wait
 * on the operation's AsyncWaitHandle. Display builds the dialog only for an unfinished operation,
 * and the constructor registers the first wait. With a positive timeout, that wait ends on
 * completion or after the timeout, reveals the cancel button on timeout if an abort action exists,
 * and then closes or waits again without limit. With a timeout of zero and an abort action, the
 * button is visible at once. Wait callbacks run on pool threads, so closing is posted to the
 * Dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public partial class AsyncOperationDialog
    {
        /// <summary>
        /// Marked AffectsMeasure so assigning new content re-measures the dialog.
        /// </summary>
        public static readonly DependencyProperty OperationContentProperty =
            DependencyProperty.Register(nameof(OperationContent), typeof(object), typeof(AsyncOperationDialog),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// The operation being watched; its AsyncWaitHandle drives every wait registration below.
        /// </summary>
        public readonly IAsyncResult AsyncResult;
        /// <summary>
        /// Milliseconds before the cancel button appears; zero shows it at once when an abort
        /// action is given.
        /// </summary>
        public readonly int          CancelButtonTimeout;

        private readonly Action<IAsyncResult> _abortAction;

        /// <summary>
        /// Current thread-pool registration; it is replaced from a pool thread in OnFirstTimeout
        /// and cleared in OnWaitEnd.
        /// </summary>
        private RegisteredWaitHandle _regWaitHandle;

        private AsyncOperationDialog(IAsyncResult asyncResult, Action<IAsyncResult> abortAction,
                                     int timeout)
        {
            AsyncResult = asyncResult;
            CancelButtonTimeout = timeout;
            _abortAction = abortAction;

            InitializeComponent();

            // An operation already finished gets no wait, so nothing here closes the dialog;
            // Display skips ShowDialog in that case.
            if (!AsyncResult.IsCompleted)
            {
                // Only with an abort action and a timeout of zero or less is the first timeout
                // stage skipped, and only zero also shows the button.
                if ((null != abortAction) && (0 >= timeout))
                {
                    if (0 == timeout)
                    {
                        _cancelButton.Visibility = Visibility.Visible;
                    }

                    _regWaitHandle =
                        ThreadPool.RegisterWaitForSingleObject(AsyncResult.AsyncWaitHandle,
                                                               WaitEndCallback, this, Timeout.Infinite, true);
                }
                else
                {
                    _regWaitHandle = ThreadPool.RegisterWaitForSingleObject(AsyncResult.AsyncWaitHandle,
                                                                            FirstTimeoutCallback, this, timeout, true);
                }
            }
        }

        public object OperationContent
        {
            get => GetValue(OperationContentProperty);
            set => SetValue(OperationContentProperty, value);
        }

        /// <summary>
        /// The window handle exists only once the source is initialized, so the drop shadow is
        /// applied here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var w = new WindowInteropHelper(this);
            DwmHelpers.SetDropShadow(w.Handle);
        }

        /// <summary>
        /// DialogResult is assigned only while the window is visible; otherwise the window is just
        /// closed.
        /// </summary>
        private void Close(bool dialogResult)
        {
            if (IsVisible)
            {
                DialogResult = dialogResult;
            }

            Close();
        }

        /// <summary>
        /// Wait callbacks run on pool threads, so the close is posted to the window's Dispatcher.
        /// </summary>
        private void InvokeClose(bool dialogResult)
        {
            Dispatcher.BeginInvoke(new Action<bool>(Close), dialogResult);
        }

        /// <summary>
        /// Example with the default 5000: if the operation is still running after 5 s, timedOut is
        /// true, the cancel button is shown, and an unbounded wait is registered that ends in
        /// OnWaitEnd.
        /// </summary>
        private void OnFirstTimeout(bool timedOut)
        {
            if (timedOut && (null != _abortAction))
            {
                Dispatcher.BeginInvoke(new Action(() => _cancelButton.Visibility = Visibility.Visible));
            }

            if (AsyncResult.IsCompleted)
            {
                InvokeClose(true);
            }
            else
            {
                _regWaitHandle = ThreadPool.RegisterWaitForSingleObject(AsyncResult.AsyncWaitHandle,
                                                                        WaitEndCallback, this, Timeout.Infinite, true);
            }
        }

        /// <summary>
        /// The wait has an infinite timeout, so it ends only when the handle is signalled and the
        /// dialog result is true.
        /// </summary>
        private void OnWaitEnd(bool timedOut)
        {
            _regWaitHandle?.Unregister(AsyncResult.AsyncWaitHandle);
            _regWaitHandle = null;
            InvokeClose(!timedOut);
        }

        /// <summary>
        /// The button is disabled after the first abort call, so abort runs once; the dialog stays
        /// open until the wait handle signals.
        /// </summary>
        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            if (null != _abortAction)
            {
                _abortAction(AsyncResult);
                _cancelButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// state is the dialog instance passed when registering the wait.
        /// </summary>
        private static void FirstTimeoutCallback(object state, bool timedOut)
        {
            ((AsyncOperationDialog) state).OnFirstTimeout(timedOut);
        }

        private static void WaitEndCallback(object state, bool timedOut)
        {
            ((AsyncOperationDialog) state).OnWaitEnd(timedOut);
        }

        public static void Display(IAsyncResult asyncResult, object content,
                                   Action<IAsyncResult> abortAction = null, Window ownerWindow = null,
                                   int cancelButtonTimeout = 5000)
        {
            // A null result would fail at once on IsCompleted, so it is rejected here.
            if (null == asyncResult)
            {
                throw new ArgumentNullException(nameof(asyncResult));
            }

            if (!asyncResult.IsCompleted)
            {
                var dialog = new AsyncOperationDialog(asyncResult, abortAction, cancelButtonTimeout);

                if (ownerWindow is not null)
                {
                    dialog.Owner = ownerWindow;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                dialog.OperationContent = content;

                // Checked again because the operation may finish while the dialog is set up, and a
                // wait callback may already have queued Close.
                if (!asyncResult.IsCompleted)
                {
                    dialog.ShowDialog();
                }
            }
        }
    }
}
