/*
 * Shows a small modal dialog that runs a SendServiceWorker asynchronously, displays its operation
 * text and offers a cancel button only after a configurable delay. The static
 * HandleSendTransactionRequest and Do overloads build the dialog, set its owner from a Window or a
 * native handle, and show it through ShowDialog or a caller's override callback, returning true
 * only when the dialog ends with a true result. Once the window is loaded, BeginTransactionAsync
 * is queued on the dispatcher: it arms the cancel-button delay, creates a CancellationTokenSource,
 * awaits the worker and turns its outcome into DialogResult. A 100 ms DispatcherTimer polls
 * elapsed time to reveal the cancel button, and a click cancels the shared token that the worker
 * receives.
 */
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Presentation;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Ellevo.Windows.Controls
{
   [TemplatePart(Name = "PART_OperationText", Type = typeof(TextBlock))]
   [TemplatePart(Name = "PART_CancelButton", Type = typeof(ButtonBase))]
   public class SendTransactionWindow : WindowEx, SendTransactionHost
   {
      /// <summary>
      /// Used when neither the caller nor the request args give a timeout.
      /// </summary>
      public const int DefaultCancelButtonTimeout = 5000; // ms

      /// <summary>
      /// Registered in the static constructor as a bubbling event, so a request raised lower in the
      /// element tree reaches handlers on its ancestors.
      /// </summary>
      public static readonly RoutedEvent SendTransactionRequestEvent;

      /// <summary>
      /// Positive values delay the cancel button by that many milliseconds, zero shows it at once
      /// and negative values keep it hidden, as ResetCancelButtonTimer applies them.
      /// </summary>
      public int CancelButtonTimeout
      {
         get => _cancelButtonTimeout;
         private set => _cancelButtonTimeout = value;
      }

      /// <summary>
      /// Compares thread ids so the public setters can marshal calls from worker threads onto the
      /// dispatcher thread.
      /// </summary>
      private bool IsInvokeRequired
      {
         get
         {
            return Dispatcher.Thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId;
         }
      }






      #region SendTransactionHost Members
      Window SendTransactionHost.OwnerWindow => this;

      IntPtr? SendTransactionHost.OwnerWindowHandle => WindowHandle;

      /// <summary>
      /// Whatever was passed as state; requests coming through SendTransactionRequestEventArgs
      /// supply their PanelType here.
      /// </summary>
      object SendTransactionHost.State => _state;

      #endregion   


      /// <summary>
      /// Besides the event, overrides the default style key so the template for this type, with its
      /// named parts, is the one looked up.
      /// </summary>
      static SendTransactionWindow()
      {
         SendTransactionRequestEvent = EventManager.RegisterRoutedEvent("SendTransactionRequest",
                                                                        RoutingStrategy.Bubble,
                                                                        typeof(SendTransactionRequestHandler),
                                                                        typeof(SendTransactionWindow));

         FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SendTransactionWindow),
                                                                   new FrameworkPropertyMetadata(typeof(SendTransactionWindow)));
      }

      /// <summary>
      /// Moves the Click subscription from the old button to the new one; when the template has no
      /// cancel button the timer is stopped because there is nothing to reveal.
      /// </summary>
      private ButtonBase CancelButton
      {
         get => _cancelButton;
         set
         {
            // Prevents a second Click subscription when the same button is assigned again.
            if (value == _cancelButton)
               return;

            if (_cancelButton != null)
               _cancelButton.Click -= OnCancelOperationButtonClick;

            _cancelButton = value;

            if (_cancelButton != null)
               _cancelButton.Click += OnCancelOperationButtonClick;
            else
               _cancelButtonTimer.Stop();
         }
      }

      private TextBlock OperationTextBlock
      {
         get => _operationTextBlock;
         set
         {
            // Pushes the cached text into the new TextBlock, so text set before the template was
            // applied is not lost.
            _operationTextBlock = value;
            if (_operationTextBlock != null)
               _operationTextBlock.Text = _operationText;
         }
      }

      private string OperationText
      {
         get => _operationText;
         set
         {
            if (string.Equals(value, _operationText))
               return;

            _operationText = value;
            if (_operationTextBlock != null)
               _operationTextBlock.Text = _operationText;
         }
      }

      public override void OnApplyTemplate()
      {
         base.OnApplyTemplate();
         // Missing or mistyped parts come back as null; the property setters and the timer code
         // all check for null, so the window still runs without them.
         CancelButton = GetTemplateChild("PART_CancelButton") as ButtonBase;
         OperationTextBlock = GetTemplateChild("PART_OperationText") as TextBlock;
      }



      /// <summary>
      /// Sets the window as its own DataContext and creates the polling timer. With a 100 ms
      /// interval, a 5000 ms timeout reveals the button between 5000 and about 5100 ms after the
      /// reset.
      /// </summary>
      private SendTransactionWindow()
      {
         DataContext = this;

         Width = 380;
         Height = 88;

         _cancelButtonTimer = new DispatcherTimer(DispatcherPriority.Send)
         {
            Interval = new TimeSpan(0, 0, 0,
                                    0,    /* seconds */
                                    100)  /* milliseconds */
         };
         _cancelButtonTimer.Tick += OnCancelButtonTimerTick;
      }

      public SendTransactionWindow(
         SendServiceWorker sendService,
         object state = null)
         : this()
      {
         if (sendService == null)
            throw new ArgumentNullException(nameof(sendService));

         _state = state;

         _sendService = sendService;
         // The send starts only after the window is loaded, so the worker always has a displayed
         // host to report to.
         Loaded += OnLoaded;
      }

      /// <summary>
      /// Centers on the owner when one is given and on the screen otherwise; the timeout falls back
      /// to DefaultCancelButtonTimeout.
      /// </summary>
      private static bool HandleSendTransactionRequestInternal(
         Window ownerWindow,
         SendServiceWorker sendServiceWorker,
         object state,
         ShowDialogOverrideCallback showOverrideCallback,
         int? cancelTimeout)
      {
         var dialog = new SendTransactionWindow(
            sendService: sendServiceWorker,
            state: state)
         {
            Owner = ownerWindow,
            WindowStartupLocation = ownerWindow != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowActivated = true,
            ShowInTaskbar = false,
            CancelButtonTimeout = cancelTimeout ?? DefaultCancelButtonTimeout,
         };

         return ShowDialog(dialog, showOverrideCallback);
      }

      private static bool HandleSendTransactionRequestInternal(
         IntPtr ownerWindowHandle,
         SendServiceWorker sendServiceWorker,
         object state,
         ShowDialogOverrideCallback showOverrideCallback,
         int? cancelTimeout)
      {
         var dialog = new SendTransactionWindow(
            sendService: sendServiceWorker,
            state: state)
         {
            ShowActivated = true,
            ShowInTaskbar = false,
            CancelButtonTimeout = cancelTimeout ?? DefaultCancelButtonTimeout,
         };

         // A zero handle means no owner; otherwise the native window becomes the owner through
         // WindowInteropHelper, which lets non-WPF windows own the dialog.
         if (ownerWindowHandle.ToInt32() != 0)
         {
            var helper = new WindowInteropHelper(dialog);
            helper.Owner = ownerWindowHandle;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
         }
         else
         {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
         }

         return ShowDialog(dialog, showOverrideCallback);
      }

      /// <summary>
      /// A callback, when given, replaces dialog.ShowDialog(). Either way a null result, such as
      /// after the error path, is reported as false.
      /// </summary>
      private static bool ShowDialog(SendTransactionWindow dialog, ShowDialogOverrideCallback showOverrideCallback)
      {
         bool? result = null;
         if (showOverrideCallback != null)
            result = showOverrideCallback(dialog);
         else
            result = dialog.ShowDialog();

         return result.GetValueOrDefault();
      }

      /// <summary>
      /// The timeout is resolved in order: the explicit argument, then the args' CancelTimeout,
      /// then the 5000 ms default. PanelType becomes the dialog state.
      /// </summary>
      public static bool HandleSendTransactionRequest(
         Window ownerWindow,
         SendTransactionRequestEventArgs sendTransactionRequestArgs,
         ShowDialogOverrideCallback showOverrideCallback = null,
         int? cancelButtonTimeout = null)
      {
         if (ownerWindow == null)
            throw new ArgumentNullException(nameof(ownerWindow));

         if (sendTransactionRequestArgs == null)
            throw new ArgumentNullException(nameof(sendTransactionRequestArgs));

         return HandleSendTransactionRequestInternal(
            ownerWindow: ownerWindow,
            sendServiceWorker: sendTransactionRequestArgs.ServiceWorker,
            state: sendTransactionRequestArgs.PanelType,
            showOverrideCallback: showOverrideCallback,
            cancelTimeout: cancelButtonTimeout ?? sendTransactionRequestArgs.CancelTimeout);
      }

      /// <summary>
      /// The handle is not checked; a zero handle simply gives a dialog centered on the screen.
      /// </summary>
      public static bool HandleSendTransactionRequest(
        IntPtr ownerWindowHandle,
        SendTransactionRequestEventArgs sendTransactionRequestArgs,
        ShowDialogOverrideCallback showOverrideCallback = null,
        int? cancelButtonTimeout = null)
      {
         if (sendTransactionRequestArgs == null)
            throw new ArgumentNullException(nameof(sendTransactionRequestArgs));

         return HandleSendTransactionRequestInternal(
            ownerWindowHandle: ownerWindowHandle,
            sendServiceWorker: sendTransactionRequestArgs.ServiceWorker,
            state: sendTransactionRequestArgs.PanelType,
            showOverrideCallback: showOverrideCallback,
            cancelTimeout: cancelButtonTimeout ?? sendTransactionRequestArgs.CancelTimeout);
      }

      public static bool HandleSendTransactionRequest(
         SendTransactionRequestEventArgs sendTransactionRequestArgs,
         ShowDialogOverrideCallback showOverrideCallback = null,
         int? cancelButtonTimeout = null)
      {
         if (sendTransactionRequestArgs == null)
            throw new ArgumentNullException(nameof(sendTransactionRequestArgs));

         return HandleSendTransactionRequestInternal(
            ownerWindow: null,
            sendServiceWorker: sendTransactionRequestArgs.ServiceWorker,
            state: sendTransactionRequestArgs.PanelType,
            showOverrideCallback: showOverrideCallback,
            cancelTimeout: cancelButtonTimeout ?? sendTransactionRequestArgs.CancelTimeout);
      }

      /// <summary>
      /// A null sendServiceWorker is not checked here, but the SendTransactionWindow constructor
      /// throws ArgumentNullException for it.
      /// </summary>
      public static bool HandleSendTransactionRequest(
         Window ownerWindow,
         SendServiceWorker sendServiceWorker,
         object state = null,
         ShowDialogOverrideCallback showOverrideCallback = null,
         int? cancelButtonTimeout = null)
      {
         if (ownerWindow == null)
            throw new ArgumentNullException(nameof(ownerWindow));

         return HandleSendTransactionRequestInternal(ownerWindow, sendServiceWorker, state, showOverrideCallback, cancelButtonTimeout);
      }

      public static bool HandleSendTransactionRequest(
        IntPtr ownerWindowHandle,
        SendServiceWorker sendServiceWorker,
        object state = null,
        ShowDialogOverrideCallback showOverrideCallback = null,
        int? cancelButtonTimeout = null)
      {
         return HandleSendTransactionRequestInternal(ownerWindowHandle, sendServiceWorker, state, showOverrideCallback, cancelButtonTimeout);
      }

      public static bool HandleSendTransactionRequest(
         SendServiceWorker sendServiceWorker,
         object state = null,
         ShowDialogOverrideCallback showOverrideCallback = null,
         int? cancelButtonTimeout = null)
      {
         return HandleSendTransactionRequestInternal(null, sendServiceWorker, state, showOverrideCallback, cancelButtonTimeout);
      }

      /// <summary>
      /// The title falls back to "Send..." while the operation text itself stays null.
      /// </summary>
      private void SetOperationTextInternal(string text)
      {
         OperationText = text;
         Title = text ?? "Send...";
      }

      /// <summary>
      /// Workers may call this from any thread. Off-thread calls are queued with BeginInvoke and
      /// return before the text actually changes.
      /// </summary>
      public void SetOperationText(string text)
      {
         if (IsInvokeRequired)
            Dispatcher.BeginInvoke(new Action<string>(SetOperationTextInternal), text);
         else
            SetOperationTextInternal(text);
      }

      /// <summary>
      /// Changing the timeout restarts the delay from the current time rather than from the
      /// original start.
      /// </summary>
      private void SetCancelButtonTimeoutInternal(int timeout)
      {
         CancelButtonTimeout = timeout;
         ResetCancelButtonTimer();
      }

      public void SetCancelButtonTimeout(int timeout)
      {
         if (IsInvokeRequired)
            Dispatcher.BeginInvoke(new Action<int>(SetCancelButtonTimeoutInternal), timeout);
         else
            SetCancelButtonTimeoutInternal(timeout);
      }

      /// <summary>
      /// For a positive timeout, hides and disables the button, records the start time and starts
      /// polling. For zero, stops the timer and shows the button at once. For a negative value,
      /// stops the timer and keeps the button hidden.
      /// </summary>
      private void ResetCancelButtonTimer()
      {
         if (_cancelButtonTimeout > 0)
         {
            if (_cancelButton != null)
            {
               _cancelButton.Visibility = Visibility.Hidden;
               _cancelButton.IsEnabled = false;
            }

            _cancelButtonResetTicks = DateTime.UtcNow.Ticks;
            _cancelButtonTimer.Start();
         }
         else
         {
            _cancelButtonTimer.Stop();
            if (_cancelButton != null)
            {
               if (_cancelButtonTimeout == 0)
               {
                  _cancelButton.Visibility = Visibility.Visible;
                  _cancelButton.IsEnabled = true;
               }
               else
               {
                  _cancelButton.Visibility = Visibility.Hidden;
                  _cancelButton.IsEnabled = false;
               }
            }
         }
      }

      /// <summary>
      /// Called once the run ends, so the button cannot be clicked after the token source is
      /// disposed.
      /// </summary>
      private void StopCancelButtonTimer()
      {
         _cancelButtonTimer.Stop();
         if (_cancelButton != null)
         {
            _cancelButton.Visibility = Visibility.Hidden;
            _cancelButton.IsEnabled = false;
         }
      }

      /// <summary>
      /// Receives the dialog as host, to update text, and the token cancelled by the cancel button.
      /// </summary>
      public delegate Task<T> TaskProducerDelegate<T>(SendTransactionHost host, CancellationToken cancellationToken);

      /// <summary>
      /// Adapts a TaskProducerDelegate to SendServiceWorker. Send sets the operation text when it
      /// is non-empty, awaits the produced task, stores its value and reports true. Any exception
      /// from the task, including cancellation, propagates to BeginTransactionAsync.
      /// </summary>
      private sealed class GenericTaskWorker<T> : SendServiceWorker
      {
         public GenericTaskWorker(TaskProducerDelegate<T> taskProducer,
                                  string text,
                                  bool allowErrorDialog)
         {
            _taskProducer = taskProducer;

            Text = text;
            AllowErrorDialog = allowErrorDialog;

            // Result stays default(T) unless the task completes, so Do hands out default(T) after
            // a cancellation or an error.
            Result = default(T);
         }

         public string Text
         {
            get;
         }



         public bool AllowErrorDialog
         {
            get;
         }

         public T Result
         {
            get; private set;
         }

         #region SendServiceWorker Members

         public async Task<bool> Send(
            SendTransactionHost transactionHost,
            CancellationToken cancellationToken)
         {
            if (!string.IsNullOrEmpty(Text))
            {
               transactionHost.SetOperationText(Text);
            }

            Task<T> userAction = _taskProducer(transactionHost, cancellationToken);
            // Cancellation honoured by the task surfaces here as OperationCanceledException, which
            // BeginTransactionAsync turns into a false result.
            Result = await userAction;
            return true;
         }

         #endregion

         private readonly TaskProducerDelegate<T> _taskProducer;
      }

      /// <summary>
      /// Unsubscribes so that a later Loaded event cannot start a second run, then queues the run
      /// on the dispatcher instead of running it inside the Loaded handler.
      /// </summary>
      private void OnLoaded(object sender, RoutedEventArgs e)
      {
         Loaded -= OnLoaded;
         if (_sendService != null)
            Dispatcher.BeginInvoke(new Action<SendServiceWorker>(BeginTransactionAsync), _sendService);
         else
            Close();
      }


      /// <summary>
      /// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds: 50,000,000 elapsed
      /// ticks are 5000 ms, which reaches the default timeout. The &gt;= 0 check keeps a negative
      /// timeout from ever showing the button.
      /// </summary>
      private void OnCancelButtonTimerTick(object state, EventArgs e)
      {
         long currentTicks = DateTime.UtcNow.Ticks;
         int msecElapsed = (int)((currentTicks - _cancelButtonResetTicks) / 10000);
         if (msecElapsed >= _cancelButtonTimeout)
         {
            _cancelButtonTimer.Stop();
            if (_cancelButtonTimeout >= 0 && _cancelButton != null)
            {
               _cancelButton.Visibility = Visibility.Visible;
               _cancelButton.IsEnabled = true;
            }
         }
      }

      /// <summary>
      /// Does nothing when no run is active. Otherwise it cancels the shared token and disables the
      /// button against repeated clicks; the worker still decides when to stop.
      /// </summary>
      private void OnCancelOperationButtonClick(object sender, RoutedEventArgs e)
      {
         if (_tokenSource == null)
            return;

         _tokenSource.Cancel();
         if (_cancelButton != null)
            _cancelButton.IsEnabled = false;
      }

      /// <summary>
      /// Skipped when the window is no longer visible. Setting DialogResult closes a window shown
      /// with ShowDialog, and WPF throws when the window was not shown that way, which can happen
      /// through an override callback.
      /// </summary>
      private void SetDialogResult(bool? result)
      {
         if (!IsVisible)
            return;
        

         try
         {
            DialogResult = result;
         }
         catch (Exception exc)
         {
            TraceExt.TraceError("Send Transaction",
                                $"Send transaction error: {exc.Message}",
                                exc.ToString());
            // this method is called on finishing transaction execution
            // SetDialogResult call isn't awaited
            // suppress any error which could arise on DialogResult settings
         }
      }

      /// <summary>
      /// Declared async void because it is queued from OnLoaded, so every failure must be handled
      /// inside it. A run starts only when no token source exists, and otherwise the window just
      /// closes.
      /// </summary>
      private async void BeginTransactionAsync(SendServiceWorker sendService)
      {
         if (sendService == null)
            throw new ArgumentNullException(nameof(sendService));

         if (_tokenSource == null)
         {
            try
            {
               ResetCancelButtonTimer();

               _tokenSource = new CancellationTokenSource();
               // A true or false from the worker becomes DialogResult, which closes the dialog and
               // becomes the return value of HandleSendTransactionRequest.
               SetDialogResult(await sendService.Send(this, _tokenSource.Token));
            }
            catch (OperationCanceledException)
            {
               SetDialogResult(false);
            }
            catch (Exception e)
            {
               TraceExt.TraceError("Send Transaction", $"Send transaction error: {e.Message}", e.ToString());
               // For Do callers this flag is the allowErrorDialog argument carried by
               // GenericTaskWorker.
               if (sendService.AllowErrorDialog)
               {
                  MessageDialog.ShowNotification(this,
                                                 "Send Error",
                                                 "An error occurred while trying to perform Send operation.");
               }

               // A null result is set, so Close() ends the dialog explicitly. The null ShowDialog
               // result is then reported to the caller as false.
               SetDialogResult(null);
               Close();
            }
            finally
            {
               // Clearing the field makes later cancel clicks no-ops, and StopCancelButtonTimer
               // then hides the button.
               _tokenSource.Dispose();
               _tokenSource = null;
               StopCancelButtonTimer();
            }
         }
         else
         {
            Close();
         }
      }

      /// <summary>
      /// Passing IntPtr.Zero means no owner, so the dialog is centered on the screen.
      /// </summary>
      public static bool Do<T>(TaskProducerDelegate<T> taskProducer,
                               out T result,
                               string text = null,
                               bool allowErrorDialog = false,
                               object state = null,
                               ShowDialogOverrideCallback showOverrideCallback = null,
                               int? cancelButtonTimeout = null)
      {
         return Do(IntPtr.Zero, taskProducer, out result, text, allowErrorDialog, state, showOverrideCallback, cancelButtonTimeout);
      }

      public static bool Do<T>(Window ownerWindow,
                               TaskProducerDelegate<T> taskProducer,
                               out T result,
                               string text = null,
                               bool allowErrorDialog = false,
                               object state = null,
                               ShowDialogOverrideCallback showOverrideCallback = null,
                               int? cancelButtonTimeout = null)
      {
         // Wraps the delegate so its task result can be read back after the dialog closes.
         var w = new GenericTaskWorker<T>(taskProducer, text, allowErrorDialog);
         try
         {
            return HandleSendTransactionRequest(
               ownerWindow: ownerWindow,
               sendServiceWorker: w,
               state: state,
               showOverrideCallback: showOverrideCallback,
               cancelButtonTimeout: cancelButtonTimeout);
         }
         finally
         {
            // Assigned in finally, so the out value is set even when showing the dialog throws; it
            // is default(T) unless the task completed.
            result = w.Result;
         }
      }

      public static bool Do<T>(IntPtr ownerWindowHandle,
                               TaskProducerDelegate<T> taskProducer,
                               out T result,
                               string text = null,
                               bool allowErrorDialog = false,
                               object state = null,
                               ShowDialogOverrideCallback showOverrideCallback = null,
                               int? cancelButtonTimeout = null)
      {
         var w = new GenericTaskWorker<T>(taskProducer, text, allowErrorDialog);
         try
         {
            return HandleSendTransactionRequest(
               ownerWindowHandle,
               w,
               state: state,
               showOverrideCallback: showOverrideCallback,
               cancelButtonTimeout: cancelButtonTimeout);
         }
         finally
         {
            result = w.Result;
         }
      }

      private string _operationText;
      private TextBlock _operationTextBlock;
      private ButtonBase _cancelButton;

      /// <summary>
      /// Non-null only while BeginTransactionAsync is running; it guards against a second run and
      /// gates the cancel click.
      /// </summary>
      private CancellationTokenSource _tokenSource;

      /// <summary>
      /// Starts at the default, but the static helpers always overwrite it through
      /// CancelButtonTimeout.
      /// </summary>
      private int _cancelButtonTimeout = DefaultCancelButtonTimeout;
      /// <summary>
      /// UTC ticks at the last reset, used by the timer tick to measure elapsed milliseconds.
      /// </summary>
      private long _cancelButtonResetTicks;
      private readonly object _state;

      private readonly SendServiceWorker _sendService;
      private readonly DispatcherTimer _cancelButtonTimer;
   }
}
