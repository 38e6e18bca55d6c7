/*
 * Runs a pull-based job inside a progress window. The caller assigns an enumerator of progress
 * values, and a background-priority dispatcher timer advances it in short bursts on the UI thread.
 * Each tick moves the enumerator for about 0.9 ms and shows its current value on the bar. After
 * five seconds it also shows a remaining-time estimate that reads the value as a percentage. The
 * window closes itself when the enumerator runs out, and the closed handler stops the timer and
 * disposes the enumerator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Storm.Ui
{
    /// <summary>
    /// Interaction logic for OfficeInteropProgressDialog.xaml.
    /// </summary>
    public partial class OfficeInteropProgressDialog : Window
    {
        /// <summary>
        /// Set by the caller after construction; until then every tick returns at once. Yielded
        /// values are read as percent complete, on a 0 to 100 scale.
        /// </summary>
        public IEnumerator<double> Enumerator;

        public static readonly DependencyProperty TextProperty =
            TextBlock.TextProperty.AddOwner(typeof(OfficeInteropProgressDialog));

        private DateTime _startTime = DateTime.UtcNow;
        private int _tickCount;
        private DispatcherTimer _timer;
        private bool _isIndeterminate;

        public OfficeInteropProgressDialog()
        {
            InitializeComponent();
            this._timer = new DispatcherTimer(DispatcherPriority.Background, this.Dispatcher);
            this._timer.Tick += this.OnTimerTick;
            // A 1 ms interval at Background priority fires whenever the dispatcher is idle, while
            // input and rendering still run first.
            this._timer.Interval = TimeSpan.FromMilliseconds(1);
            this._timer.Start();
        }

        public string Text
        {
            get { return (string) this.GetValue(TextProperty); }
            set { this.SetValue(TextProperty, value); }
        }

        /// <summary>
        /// If dialog shall be shown as an indeterminate progress bar, set IsIndeterminate to true.
        /// Default is false.
        /// </summary>
        public bool IsIndeterminate
        {
            get => this._isIndeterminate;
            set
            {
                // False is ignored, so once set the dialog stays indeterminate; true hides the
                // description and starts the bar's animated mode.
                if (!value)
                {
                    return;
                }

                this._isIndeterminate = true;
                this._description.Visibility = Visibility.Collapsed;
                this._progress.IsIndeterminate = true;
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            if (this.Enumerator == null)
            {
                return;
            }

            this._tickCount++;

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var maxProcessingTime = TimeSpan.FromMilliseconds(0.9);
            try
            {
                do
                {
                    if (!this.Enumerator.MoveNext())
                    {
                        this.Close();
                        return;
                    }
                    // In indeterminate mode each tick advances only one step, and no value or
                    // estimate is shown.
                    if (this._isIndeterminate)
                    {
                        return;
                    }
                } while (stopwatch.Elapsed <= maxProcessingTime);
                this._progress.Value = this.Enumerator.Current;

                // Only display the estimated time after 5 seconds
                var elapsed = DateTime.UtcNow - this._startTime;
                if (!(elapsed > TimeSpan.FromSeconds(5)) || !(this.Enumerator.Current > 0))
                {
                    return;
                }

                // Total time is extrapolated as elapsed times 100 divided by Current, and elapsed
                // is then subtracted. With 10 s elapsed at 25, the total is 40 s and "30 seconds."
                // is shown. At 5, the total is 200 s and 190 s remain, which is truncated to "3
                // minutes."
                var estimate = TimeSpan.FromMilliseconds(elapsed.TotalMilliseconds * 100 / this.Enumerator.Current) - elapsed;
                if (estimate <= TimeSpan.FromTicks(0))
                {
                    return;
                }

                if (estimate < TimeSpan.FromMinutes(1))
                {
                    this._timeRemaining.Text = $"{(long) estimate.TotalSeconds} seconds.";
                    return;
                }
                this._timeRemaining.Text = $"{(long) estimate.TotalMinutes} minutes.";
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            this._timer.Stop();
            this.Enumerator?.Dispose();
        }
    }
}
