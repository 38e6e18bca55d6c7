/*
 * Dialog that lists product releases newest first, lets the user pick one and download its user or
 * admin installer, then asks for confirmation. Install drives the flow: it stores a
 * CancellationTokenSource for the cancel button, calls DownloadMsi, reports progress through
 * SetStatus and PropertyChanged, and then calls VerifyInstall. On a Yes answer it sets MsiFilePath
 * and InstallAdmin and closes with DialogResult true, so the caller reads those two properties
 * after ShowDialog returns. VersionItemTemplateSelector picks each list entry's template by
 * comparing its release with the current version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls.Data;
using Storm.DataSource;

namespace Storm.Ui
{
    /// <summary>
    ///     Interaction logic for ProductVersionsWindow.xaml
    /// </summary>
    public partial class ProductVersionsWindow : Window, WithSynchronizationStatus, INotifyPropertyChanged
    {
        private static readonly System.Diagnostics.TraceSource __traceSource = QuadeRex.Diagnostics.TraceSources.New("ProductVersionsWindow");

        /// <summary>
        /// Keys for the read-only dependency properties; only code holding a key can set the value,
        /// which is why the private setter goes through the key.
        /// </summary>
        private static readonly DependencyPropertyKey __productReleasesPropertyKey;
        private static readonly DependencyPropertyKey __inputEnabledPropertyKey;
        public static readonly DependencyProperty ProductReleasesProperty;
        public static readonly DependencyProperty SelectedProductInfoProperty;
        public static readonly DependencyProperty InputEnabledProperty;

        /// <summary>
        /// Loaded from the window resources after InitializeComponent and handed to
        /// VersionItemTemplateSelector in OnApplyTemplate.
        /// </summary>
        private readonly DataTemplate _currentVersionTemplate;
        private readonly DataTemplate _oldVersionTemplate;
        private readonly DataTemplate _newerVersionTemplate;
        private readonly DataTemplate _latestVersionTemplate;
        /// <summary>
        /// The newest release when highlightLatest is set, else null; the selector matches it by
        /// reference, so null matches no item.
        /// </summary>
        private readonly ProductReleaseInfo _highlightVersion;

        /// <summary>
        /// Warning texts chosen by VerifyInstall from whether the target is older and whether its
        /// install type differs from the current one.
        /// </summary>
        private const string __userToAdminDowngradeText = "You are about to replace your current user version\nwith an older, admin version.";
        private const string __adminToUserDowngradeText = "You are about to replace your current admin version\nwith an older, user version.";
        private const string __userToAdminSwitchText = "You are about to replace your current user version\nwith the admin version.";
        private const string __adminToUserSwitchText = "You are about to replace your current admin version\nwith a regular user version.";
        private const string __downgradeText = "You are about to replace your current version with an older one.";

        /// <summary>
        /// Set while Install is downloading and reset to null in its finally block, so a cancel
        /// click outside a download does nothing.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Registers ProductReleases and InputEnabled as read-only dependency properties and
        /// SelectedProductInfo as a writable one.
        /// </summary>
        static ProductVersionsWindow()
        {
            new PropertyHelper<ProductVersionsWindow>()
                .RegisterReadOnly<ObservableCollection<ProductReleaseInfo>>(ref __productReleasesPropertyKey, ref ProductReleasesProperty, nameof(ProductReleases))
                .RegisterReadOnly<bool>(ref __inputEnabledPropertyKey, ref InputEnabledProperty, nameof(InputEnabled))
                .Register<ProductReleaseInfo>(ref SelectedProductInfoProperty, nameof(SelectedProductInfo));
        }

        /// <summary>
        /// Throws when no releases are given. The current version and install type decide the
        /// button labels and which release starts selected.
        /// </summary>
        public ProductVersionsWindow(
            IEnumerable<ProductReleaseInfo> productReleases,
            Version currentVersion,
            bool isAdmin,
            bool highlightLatest = false)
        {
            if (productReleases.IsEmpty())
            {
                ExceptionHelpers.ThrowArgument("Missing product releases.");
            }

            CurrentVersion = currentVersion;
            CurrentVersionIsAdmin = isAdmin;

            string defaultName = "User install";
            string alternativeName = "Admin install";

            // The main button keeps the current install type and the menu item offers the other,
            // so for an admin install the two labels are swapped.
            if (isAdmin)
            {
                (defaultName, alternativeName) = (alternativeName, defaultName);
            }

            DefaultInstallButtonName = defaultName;

            // Sorted newest first, so ProductReleases[0] is the latest release, and the binary
            // search below relies on this descending order.
            var sortedReleases = productReleases
                .OrderByDescending(x => x.Version);

            SetValue(__productReleasesPropertyKey, new ObservableCollection<ProductReleaseInfo>(sortedReleases));

            // Must run before _alternativeMenuItem and Resources are used, since both come from
            // the XAML.
            InitializeComponent();

            _alternativeMenuItem.Header = alternativeName;

            DataContext = this;

            __traceSource.TraceInformation("Created");

            _currentVersionTemplate = (DataTemplate) Resources["CurrentVersionTemplate"];
            _oldVersionTemplate = (DataTemplate) Resources["OldVersionTemplate"];
            _newerVersionTemplate = (DataTemplate) Resources["NewerVersionTemplate"];
            _latestVersionTemplate = (DataTemplate) Resources["LatestVersionTemplate"];
            _highlightVersion = highlightLatest ? ProductReleases[0] : null;

            SetStatus(SynchronizationStatus.Synchronized);

            if (highlightLatest)
            {
                SelectedProductInfo = ProductReleases[0];
            }
            else
            {
                // The comparer is reversed to match the descending order. Example: with releases
                // 3.0, 2.1, 2.0 and current version 2.1, the search returns 1 and 2.1 is selected.
                // Only a valid index selects anything, so a current version not in the list may
                // leave nothing selected.
                int current = ProductReleases.BinarySearch(0, ProductReleases.Count, CurrentVersion, x => x.Version, Comparer<Version>.Create((a, b) => Comparer<Version>.Default.Compare(b, a)));

                if (ProductReleases.IsValidIndex(current))
                {
                    SelectedProductInfo = ProductReleases[current];
                }
            }
        }

        public ObservableCollection<ProductReleaseInfo> ProductReleases
        {
            get => (ObservableCollection<ProductReleaseInfo>) GetValue(ProductReleasesProperty);
        }

        public Version CurrentVersion { get; }

        public ProductReleaseInfo SelectedProductInfo
        {
            get => (ProductReleaseInfo) GetValue(SelectedProductInfoProperty);
            set => SetValue(SelectedProductInfoProperty, value);
        }

        public bool CurrentVersionIsAdmin { get; }

        public bool InstallAdmin { get; private set; }

        public bool InputEnabled
        {
            get => (bool) GetValue(InputEnabledProperty);
            private set => SetValue(__inputEnabledPropertyKey, value);
        }

        public string DefaultInstallButtonName { get; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Combines the current version, the highlighted release and the four loaded templates
            // into the selector that styles each side-menu entry.
            var ts = new VersionItemTemplateSelector(CurrentVersion, _highlightVersion, _currentVersionTemplate, _oldVersionTemplate, _newerVersionTemplate, _latestVersionTemplate);

            _versionsSideMenu.ItemTemplateSelector = ts;
        }

        public string MsiFilePath { get; private set; }

        #region WithSynchronizationStatus

        /// <inheritdoc />
        public SynchronizationStatus Status { get; private set; }

        /// <inheritdoc />
        public string ErrorMessage { get; private set; }


        /// <summary>
        /// Status and ErrorMessage are plain properties, so both change notifications are raised by
        /// hand on every call; a call without a message clears any earlier error.
        /// </summary>
        private void SetStatus(SynchronizationStatus status, string errorMessage = null)
        {
            Status = status;
            ErrorMessage = errorMessage;

            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
        }

        #endregion

        /// <summary>
        /// Fetches the installer and writes it to path, replacing any existing file. A non-success
        /// HTTP status throws from EnsureSuccessStatusCode. The token is passed only to GetAsync;
        /// the copy to disk runs without it.
        /// </summary>
        private static async Task DownloadMsi(Uri uri, string path, CancellationToken cancellationToken)
        {
            using HttpResponseMessage response = await MvNet.SharedHttpClient.GetAsync(uri, cancellationToken);

            response.EnsureSuccessStatusCode();

            using Stream stream = await response.Content.ReadAsStreamAsync();

            using var localFileStream = new FileStream(path, FileMode.Create);

            await stream.CopyToAsync(localFileStream);
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Asks the user to confirm and logs the question and answer to telemetry. Title and text
        /// come from two flags: whether the target is older and whether its install type differs.
        /// Example: current 2.0 admin and target 1.5 user give (true, true), the downgrade title
        /// and the admin-to-user downgrade text; equal versions of the same type give the title
        /// Repair. Returns true only on Yes.
        /// </summary>
        private bool VerifyInstall(Version currentVersion,
            bool currentIsAdmin,
            Version targetVersion,
            bool targetVersionIsAdmin)
        {
            (string title, string conflictText) = (currentVersion > targetVersion, currentIsAdmin != targetVersionIsAdmin) switch
            {
                (true, true) => ("Downgrade and different version type", currentIsAdmin ? __adminToUserDowngradeText : __userToAdminDowngradeText),
                (false, true) => ("Different version type", currentIsAdmin ? __adminToUserSwitchText : __userToAdminSwitchText),
                (true, false) => ("Downgrade detected", __downgradeText),
                (false, false) => (currentVersion == targetVersion ? "Repair" : "Upgrade", $"You are about to upgrade to {targetVersion}.")
            };

            if(string.IsNullOrEmpty(conflictText))
            {
                return true;
            }

            // Taken before the dialog opens, so the telemetry time marks when the question was
            // asked, not when it was answered.
            var now = DateTime.UtcNow;
            string question = conflictText + "\nYou will be required to close Excel.\n\nAre you sure?";
            MessageBoxResult result = MessageBox.Show(this, question, "TorriRix ExcelTools - " + title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            var data = UpgradeTelemetryEvent.VersionSwitchWarning(targetVersion, targetVersionIsAdmin, now, question, result);
            Storm.DataSource.DataSourceManager.Instance.TelemetryLogger.Trace(data);

            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Does nothing without a selection; the flag picks the admin or the regular installer URI
        /// of the selected release.
        /// </summary>
        private async Task Install(bool installAdmin)
        {
            if (SelectedProductInfo == null)
            {
                return;
            }

            Uri uri = installAdmin ? SelectedProductInfo.AdminMsiUri : SelectedProductInfo.MsiUri;
            // The URI's last path segment becomes the local file name, e.g. a URI ending in
            // /setup.msi is saved as setup.msi.
            string filePath = Path.Combine(MvEnvironment.GetUserFolderPath("Downloads", true), Path.GetFileName(uri.ToString()));

            __traceSource.TraceInformation($"Downloading msi ...{Environment.NewLine}uri: {uri}{Environment.NewLine}path: {filePath}");

            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                SetStatus(SynchronizationStatus.Synchronizing);

                // Stored in the field so OnCancelMsiDownloadClicked can cancel this download.
                _cancellationTokenSource = new CancellationTokenSource();

                await DownloadMsi(uri, filePath, _cancellationTokenSource.Token);

                sw.Stop();

                // The download is checked on disk before the status returns to Synchronized; a
                // missing file sets an Error status.
                if (File.Exists(filePath))
                {
                    SetStatus(SynchronizationStatus.Synchronized);

                    __traceSource.TraceInformation($"Successfully downloaded msi after {sw.Elapsed.TotalSeconds:0.###} s");
                }
                else
                {
                    TraceSources.TraceError(__traceSource, $"Download finished after {sw.Elapsed.TotalSeconds:0.###}, but file not found at {filePath}");

                    SetStatus(SynchronizationStatus.Error, "Failed to download the installer file.");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not treated as an error: the status goes back to Synchronized
                // and no confirmation is asked.
                sw.Stop();

                __traceSource.TraceInformation($"User cancelled msi download after {sw.Elapsed.TotalSeconds:0.###} s.");

                SetStatus(SynchronizationStatus.Synchronized);

                return;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an HTTP error status, shows an error message until
                // OnDownloadErrorAcknowledged clears it.
                sw.Stop();

                __traceSource.TraceInformation($"Failed to download msi after {sw.Elapsed.TotalSeconds:0.###} s {Environment.NewLine}{ex}");

                SetStatus(SynchronizationStatus.Error, $"Failed to download the msi file - {ex.Message}");

                return;
            }
            finally
            {
                // Runs on every path, including the returns in the catch blocks, so the field is
                // null again once the download step ends.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // Reached when the download step ends without an exception or cancellation. Setting
            // DialogResult needs the window to have been opened with ShowDialog.
            if (VerifyInstall(CurrentVersion, CurrentVersionIsAdmin, SelectedProductInfo.Version, installAdmin))
            {
                MsiFilePath = filePath;
                InstallAdmin = installAdmin;

                DialogResult = true;
                Close();
            }
        }

        private void OnDownloadErrorAcknowledged(object sender, RoutedEventArgs e)
        {
            __traceSource.TraceInformation($"User acknowledged msi download error.");

            // Without a message argument, the earlier error text is cleared.
            SetStatus(SynchronizationStatus.Synchronized);
        }

        private void OnCancelMsiDownloadClicked(object sender, RoutedEventArgs e)
        {
            // Cancellation surfaces in Install as OperationCanceledException.
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// The main button keeps the current install type.
        /// </summary>
        private async void OnInstallClicked(object sender, RoutedEventArgs e)
        {
            await Install(CurrentVersionIsAdmin);
        }

        /// <summary>
        /// The alternative menu item switches between user and admin installs.
        /// </summary>
        private async void OnAlternativeInstallClicked(object sender, RoutedEventArgs e)
        {
            await Install(!CurrentVersionIsAdmin);
        }

        private sealed class VersionItemTemplateSelector : DataTemplateSelector
        {
            private readonly Version _currentVersion;
            private readonly ProductReleaseInfo _latestVersion;
            private readonly DataTemplate _currentVersionTemplate;
            private readonly DataTemplate _oldVersionTemplate;
            private readonly DataTemplate _newerVersionTemplate;
            private readonly DataTemplate _latestVersionTemplate;


            public VersionItemTemplateSelector(
                Version currentVersion,
                ProductReleaseInfo latestVersion,
                DataTemplate currentVersionTemplate,
                DataTemplate oldVersionTemplate,
                DataTemplate newerVersionTemplate,
                DataTemplate latestVersionTemplate)
            {
                _currentVersion = currentVersion;
                _latestVersion = latestVersion;
                _currentVersionTemplate = currentVersionTemplate;
                _oldVersionTemplate = oldVersionTemplate;
                _newerVersionTemplate = newerVersionTemplate;
                _latestVersionTemplate = latestVersionTemplate;
            }

            /// <summary>
            /// Checks run in order: the highlighted release by reference, then a version equal to
            /// the current one, then newer or older. Example with current 2.0 and 2.1 highlighted:
            /// 2.1 gets the latest template, 2.0 the current one, 1.9 the old one. Items that are
            /// not releases get null.
            /// </summary>
            public override DataTemplate SelectTemplate(object item, DependencyObject container)
            {
                if (!(item is ProductReleaseInfo vi))
                {
                    return null;
                }

                if (ReferenceEquals(vi, _latestVersion))
                {
                    return _latestVersionTemplate;
                }

                Version version = vi.Version;

                if (version == _currentVersion)
                {
                    return _currentVersionTemplate;
                }

                return version > _currentVersion ? _newerVersionTemplate : _oldVersionTemplate;
            }
        }
    }
}
