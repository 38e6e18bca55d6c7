/*
 * Runs the two-step update inside the window. The constructor starts the uninstaller immediately.
 * When the uninstaller exits, its handler marshals to the UI thread and starts msiexec with the
 * package path; when msiexec exits, the final status is set and the Cancel button turns into
 * Close. Status, description and error message are read-only dependency properties, and the status
 * display binds to them through its DataContext. A Status of Working means a child process is
 * running, which makes Escape, Cancel and closing ask before killing it. The cancel flag and the
 * two process fields connect the cancel path to the exit handlers, which run on other threads.
 */
using Ellevo.Data;
using Ellevo.Windows.Controls.Data;
using Storm.Updater;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace Storm
{
    /// <summary>
    /// Interaction logic for Updater.xaml
    /// </summary>
    public partial class UpdaterWindow : Window, WithSynchronizationStatus, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private readonly string _uninstaller;
        private readonly string _uninstallerArgs;

        /// <summary>
        /// Registering as read-only means only code holding the private key can set the value. WPF
        /// property-change notification then updates the bound display.
        /// </summary>
        private static readonly DependencyPropertyKey __statusDescriptionPropertyKey = DependencyProperty.RegisterReadOnly(nameof(StatusDescription), typeof(string), typeof(UpdaterWindow), null);
        public static readonly DependencyProperty StatusDescriptionProperty = __statusDescriptionPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey __statusPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Status), typeof(SynchronizationStatus), typeof(UpdaterWindow), null);
        public static readonly DependencyProperty StatusProperty = __statusPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey __errorMessagePropertyKey = DependencyProperty.RegisterReadOnly(nameof(ErrorMessage), typeof(string), typeof(UpdaterWindow), null);
        public static readonly DependencyProperty ErrorMessageProperty = __errorMessagePropertyKey.DependencyProperty;

        /// <summary>
        /// Runs once before the first window is created, so the branding values are in place before
        /// the status display loads.
        /// </summary>
        static UpdaterWindow()
        {
            //used as workaround for SynchronizationStatusDisplay missing global.xaml data context
            BrandingInfoProvider.SetValues(GetBrandingPairs());
        }

        static IEnumerable<KeyValuePair<string, string>> GetBrandingPairs()
        {
            yield return new KeyValuePair<string, string>("FullProductName", "TorriRix ExcelTools");
        }

        public UpdaterWindow(string uninstallerPath, string uninstallerArguments)
        {
            // The description is set before InitializeComponent so the display shows the start
            // time as soon as it binds.
            SetValue(__statusDescriptionPropertyKey, $"Started at {DateTime.Now:T}");
            _uninstaller = uninstallerPath;
            _uninstallerArgs = uninstallerArguments;
            InitializeComponent();
            // The uninstaller starts before Main assigns MSIFilePath. This works because the
            // installer is only started inside a Dispatcher.Invoke, which cannot run until
            // ShowDialog begins processing the UI thread's messages. If Start throws, the
            // exception leaves the constructor, reaches Main's handler, and the window is never
            // shown.
            StartUninstaller();
        }

        public string StatusDescription => (string)GetValue(StatusDescriptionProperty);

        public SynchronizationStatus Status => (SynchronizationStatus)GetValue(StatusProperty);

        public string ErrorMessage => null;

        public string MSIFilePath
        {
            get; set;
        }

        public void MyMessageHandler(InstallMessage msg)
        {
            
        }

        private void AppendStatus(string message)
        {
            // Each call rebuilds the whole string, so the description grows as a log. For example,
            // "Started at <time>" becomes "Started at <time>\nUninstalling current ExcelTools
            // ...".
            SetValue(__statusDescriptionPropertyKey, StatusDescription + Environment.NewLine + message);
        }

        /// <summary>
        /// errorMessage defaults to null, so setting Working or Success also clears any earlier
        /// error text.
        /// </summary>
        private void SetStatus(SynchronizationStatus status, string errorMessage = null)
        {
            SetValue(__statusPropertyKey, status);
            SetValue(__errorMessagePropertyKey, errorMessage);
        }

        public void StartUninstaller()
        {
            // Working is set before the process starts so that a cancel or close from this point
            // on asks for confirmation.
            SetStatus(SynchronizationStatus.Working);
            AppendStatus("Uninstalling current ExcelTools ...");
            Trace.TraceInformation("Uninstalling current version with msiexec.");
            var p = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = _uninstaller,
                    Arguments = _uninstallerArgs
                },
                EnableRaisingEvents = true
            };
            // The process is kept so that a confirmed cancel can kill it. EnableRaisingEvents is
            // set and the handler attached before Start, so even a very quick exit raises Exited.
            _uninstallerProcess = p;
            p.Exited += OnUninstallerExit;
            p.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Everything that touches dependency properties is therefore
        /// wrapped in Dispatcher.Invoke, because SetValue must run on the UI thread.
        /// </summary>
        private void OnUninstallerExit(object sender, EventArgs args)
        {
            var uninstaller = (Process)sender;
            uninstaller.Exited -= OnUninstallerExit;
            Trace.TraceInformation($"Uninstall finished with exitCode {uninstaller.ExitCode}");
            // When cancel has been clicked, the installer is never started, and the status is left
            // to the cancel path.
            if (_cancelClicked ) // canceld by user
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                // A failed uninstall does not stop the update. For example, exit code 1 appends
                // "Uninstalling failed (1)" and the installer still starts.
                var message = uninstaller.HasExited && uninstaller.ExitCode == 0 ?
                    "Previous version uninstalled successfully" :
                    $"Uninstalling failed ({uninstaller.ExitCode})";
                AppendStatus(message);
                StartInstaller();
            });
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // While Working, Escape goes through the cancel confirmation; otherwise it simply
            // closes the window.
            if (e.Key == Key.Escape)
            {
                if (Status == SynchronizationStatus.Working)
                {
                    Cancel();
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through the uninstaller's exit handler. If MSIFilePath is null,
        /// Trim throws, and the catch below reports the failure.
        /// </summary>
        private void StartInstaller()
        {
            try
            {
                AppendStatus("Installing selected version ...");
                
                var fullpath = MSIFilePath.Trim();
                // Each end gets a quote only if it lacks one, so spaces survive as a single
                // argument. For example, C:\My Apps\new.msi becomes /i "C:\My Apps\new.msi".
                if (!fullpath.StartsWith("\""))
                {
                    fullpath = "\"" + fullpath;
                }
                if (!fullpath.EndsWith("\""))
                {
                    fullpath = fullpath + "\"";
                }
                Trace.TraceInformation("Installing msi located at " + fullpath);
                var p = new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "msiexec",
                        Arguments = "/i " + fullpath
                    },
                    EnableRaisingEvents = true
                };
                _installerProcess = p;
                p.Exited += OnInstallerExited;
                p.Start();
            }
            catch (Exception e)
            {
                Trace.TraceError($"Unable to start installer due to {e}");
                // Leaving Working means a later Close or Escape shuts the window without asking.
                SetStatus(SynchronizationStatus.FailedWithError, e.Message);
                _cancelBtn.Content = "Close";
                _cancelBtn.IsDefault = true;
            }
        }

        /// <summary>
        /// Exited fires on another thread, so unsubscribing, reading the exit code and every status
        /// change all happen inside Dispatcher.Invoke.
        /// </summary>
        private void OnInstallerExited(object sender, EventArgs e)
        {
            Trace.TraceInformation("Install finished");
            Dispatcher.Invoke(() =>
            {
                var installer = (Process)sender;
                installer.Exited -= OnInstallerExited;
                if (installer.HasExited && installer.ExitCode == 0)
                {
                    AppendStatus("Installer finished successfully");
                    SetStatus(SynchronizationStatus.Success);
                    // On success, the status display is collapsed and only the button remains.
                    _statusDisplay.Visibility = Visibility.Collapsed;
                }
                else
                {
                    Trace.TraceError($"Installer failed with exit code {installer.ExitCode}");
                    SetStatus(SynchronizationStatus.FailedWithError, "Failed to install new version.");
                }
                AppendStatus("Finished.");
                if (_cancelBtn != null)
                {
                    // Making the button default lets Enter close the finished window.
                    _cancelBtn.IsDefault = true;
                    _cancelBtn.Content = "Close";
                }
            });
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // When Working, closing prompts first, and a Yes kills the child processes before the
            // window goes away; a No keeps it open.
            if (Status == SynchronizationStatus.Working && !VerifyCancelInProgress())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// _cancelClicked is written on the UI thread and read by the uninstaller's exit handler on
        /// a thread-pool thread.
        /// </summary>
        private bool _cancelClicked = false;
        private Process _installerProcess;
        private Process _uninstallerProcess;

        /// <summary>
        /// Returns true only when an operation was running and the user answered Yes. Status is
        /// checked again after the modal box because the exit handlers can change it while the box
        /// is open. Either process field may still be null, which TryStopProcess skips.
        /// </summary>
        private bool VerifyCancelInProgress()
        {
            if (Status == SynchronizationStatus.Working)
            {
                var result =
                    MessageBox.Show("Operation still in progress,\nstopping now could lead to incosistent state.\nAre you sure you want to cancel?",
                        "Ixdevia",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (Status == SynchronizationStatus.Working && result == MessageBoxResult.Yes)
                {
                    TryStopProcess(_uninstallerProcess);
                    TryStopProcess(_installerProcess);
                    AppendStatus("Cancelled.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Kill throws when the process has already exited or cannot be accessed. The exception is
        /// logged and swallowed so the second process is still attempted.
        /// </summary>
        private static void TryStopProcess(Process process)
        {
            if (process != null)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    Trace.TraceError($"Failed to kill process with id {process?.Id}\n{e}");
                }
            }
        }

        private void Cancel()
        {
            // The flag is set before the prompt so an uninstaller that exits while the prompt is
            // open does not start the installer.
            var working = Status == SynchronizationStatus.Working;
            _cancelClicked = true;
            if (VerifyCancelInProgress())
            {
                Trace.TraceInformation("Cancelld");
                // Setting a non-Working status makes the following Close or Escape skip the
                // confirmation.
                SetStatus(SynchronizationStatus.Success);
                _cancelBtn.Content = "Close";
                _cancelBtn.IsDefault = true;
            }
            else if (working)
            {
                // A No lets the update go on: an uninstaller that exited meanwhile hands on to the installer.
                _cancelClicked = false;
                if (_installerProcess == null && _uninstallerProcess.HasExited)
                {
                    OnUninstallerExit(_uninstallerProcess, EventArgs.Empty);
                }
            }
            else
            {
                // Closing ends ShowDialog, which returns control to Main so it can delete the
                // package.
                Close();
            }
        }

        private void OnCancelInstall(object sender, RoutedEventArgs e)
        {
            Cancel();
        }
    }
}
