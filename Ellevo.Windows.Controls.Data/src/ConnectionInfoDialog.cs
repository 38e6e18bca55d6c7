/*
 * Shows the state of a live connection and lets the user impersonate another user, switch to
 * another server environment or point the client at a different middle-tier address. The
 * constructor fills the bindable properties from the connection facet and the first connection
 * point, and OnApplyTemplate wires the named template parts to their handlers. Confirm validates
 * the input, checks the username against the Avalanche connection and stores the choices in
 * Result; cancelling impersonation sets StopImpersonating instead. After StartConnecting, the
 * facet's StatusChanged events drive the status and close the dialog once reconnected, and Log
 * fills the entry list the template shows.
 */
#nullable enable
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Presentation;
using Button = System.Windows.Controls.Button;
using ExceptionHelpers = QuadeRex.Diagnostics.ExceptionHelpers;

namespace Ellevo.Windows.Controls.Data;

/// <summary>
/// The template is expected to provide these named parts; any part it lacks is found as null and
/// simply gets no handler.
/// </summary>
[TemplatePart(Name = __impersonationTextBoxName, Type = typeof(HintTextBox))]
[TemplatePart(Name = __mTAdressBoxName, Type = typeof(HintTextBox))]
[TemplatePart(Name = __cancelImpersonationButtonName, Type = typeof(Button))]
[TemplatePart(Name = __confirmButtonName, Type = typeof(Button))]
public class ConnectionInfoDialog : WindowEx, INotifyPropertyChanged
{
    /// <summary>
    /// Display names of the four transport schemes; OnServerSchemeChanged and GetServerSetIfNeeded
    /// both switch on these exact strings, so renaming one must be done in all of them.
    /// </summary>
    public const string SSL = "SSL";
    public const string Binary = "Binary";
    public const string HTTP = "HTTP";
    public const string HTTPS = "HTTPS";

    /// <summary>
    /// Binding converter for a grid column width: it yields the binding parameter while the status
    /// is Connecting and 0 otherwise, so the column collapses when no connection attempt is
    /// running.
    /// </summary>
    public static IValueConverter ShrinkIfNotConnecting { get; } = new GridColumnWidthConverter();

    private const string __impersonationTextBoxName = "PART_ImpersonationTextBox";
    private const string __mTAdressBoxName = "PART_ChangeMTTextBox";
    private const string __cancelImpersonationButtonName = "PART_CancelImpersonationButton";
    private const string __confirmButtonName = "PART_Confirm";

    /// <summary>
    /// Write key for the read-only ShowConfigProperty; only ShowPortConfiguration's private setter
    /// uses it.
    /// </summary>
    private static readonly DependencyPropertyKey __showConfigPropertyKey;
    private static readonly TraceSource __trace = TraceSources.New("Connection Info");

    public static readonly DependencyProperty ShowConfigProperty;
    public static DependencyProperty ImpersonatedUserNameProperty;
    public static DependencyProperty UserNameProperty;
    public static DependencyProperty MTErrorMessageProperty;
    public static DependencyProperty ConnectionStatusProperty;
    public static DependencyProperty AvalancheAddressProperty;
    public static DependencyProperty MiddleTierAddressProperty;
    public static DependencyProperty CurrentEnvironmentProperty;
    public static DependencyProperty EnvironmentToSwitchToProperty;
    public static DependencyProperty ConnectionStatusToolTipTextProperty;
    public static DependencyProperty ImpersonationErrorMessageProperty;
    public static DependencyProperty ServerSchemeProperty;
    public static DependencyProperty ServerPortProperty;
    public static DependencyProperty MtAddressToSwitchToProperty;
    public static DependencyProperty CanChangeMTProperty;
    public static DependencyProperty ActionsEnabledProperty;

    /// <summary>
    /// Facet whose StatusChanged event is subscribed in the constructor and released in OnClosed;
    /// it also supplies the current server set and impersonation state.
    /// </summary>
    private readonly ConnectionInfoFacet _connection;
    private readonly IAvalancheConnection _avalanche;
    private HintTextBox _impersonationTextBox;
    private HintTextBox _mtAdressBox;
    private Button _confirmButton;
    private Button _cancelImpersonationButton;
    /// <summary>
    /// Writable backing list behind the read-only ConnectionLog view; only the Log overloads add to
    /// it.
    /// </summary>
    private readonly ObservableCollection<ConnectionLogEntry> _connectionLog;

    /// <summary>
    /// Same order and strings as the constants; GetServerSetIfNeeded matches a typed-in scheme
    /// against this list ignoring case.
    /// </summary>
    public static readonly string[] Schemes = new[]
                                              {
                                                  SSL,
                                                  Binary,
                                                  HTTP,
                                                  HTTPS
                                              };

    /// <summary>
    /// Connection point the dialog opened with; GetServerSetIfNeeded compares the typed MT address
    /// with it to decide whether a new server set is needed.
    /// </summary>
    private readonly ConnectionPoint _firstConnectionPoint;
    private bool _impersonationAllowed;
    /// <summary>
    /// Callback from StartConnecting, run by OnClosing if the window closes while still connecting.
    /// </summary>
    private Action? _onCancel;
    private bool _hasEnvironments;
    private bool _impersonated;

    static ConnectionInfoDialog()
    {
        // ShowPortConfiguration is registered read-only with a default of true and ActionsEnabled
        // with a default of true. ServerScheme starts as an empty string and is the only property
        // with a change callback, which keeps the port field in step with the scheme.
        default(PropertyHelper<ConnectionInfoDialog>)
            .RegisterReadOnly<bool>(ref __showConfigPropertyKey, ref ShowConfigProperty, nameof(ShowPortConfiguration), true)
            .Register<string>(ref UserNameProperty, nameof(UserName))
            .Register<ConnectionStatus>(ref ConnectionStatusProperty, nameof(ConnectionStatus))
            .Register<string>(ref AvalancheAddressProperty, nameof(AvalancheAddress))
            .Register<string>(ref MiddleTierAddressProperty, nameof(CurrentMTAddress))
            .Register<string>(ref CurrentEnvironmentProperty, nameof(CurrentEnvironment))
            .Register<string>(ref ConnectionStatusToolTipTextProperty, nameof(ConnectionStatusToolTipText))
            .Register<string>(ref ImpersonationErrorMessageProperty, nameof(ImpersonationErrorMessage))
            .Register<string>(ref MTErrorMessageProperty, nameof(MTErrorMessage))
            .Register<string>(ref ServerSchemeProperty,
                              nameof(ServerScheme),
                              new FrameworkPropertyMetadata(string.Empty, OnServerSchemeChanged))
            .Register<ushort?>(ref ServerPortProperty, nameof(ServerPort))
            .Register<string>(ref ImpersonatedUserNameProperty, nameof(ImpersonatedUserName))
            .Register<string>(ref MtAddressToSwitchToProperty, nameof(MTAddressToSwitchTo), FrameworkPropertyMetadataOptions.None)
            .Register<bool>(ref CanChangeMTProperty, nameof(CanChangeMT), FrameworkPropertyMetadataOptions.None)
            .Register<ServerEnvironment>(ref EnvironmentToSwitchToProperty, nameof(EnvironmentToSwitchTo))
            .Register<bool>(ref ActionsEnabledProperty, nameof(ActionsEnabled), true);
        // Makes the window look up its default style by its own type, so its look comes from the
        // theme's ConnectionInfoDialog template.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ConnectionInfoDialog),
                                                 new FrameworkPropertyMetadata(typeof(ConnectionInfoDialog)));
    }

    private static void OnServerSchemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ConnectionInfoDialog)d).OnServerSchemeChanged((string)e.NewValue!);
    }

    /// <summary>
    /// Picks the port visibility and a default port for each scheme: the two binary schemes show
    /// the port box with their default, and the HTTP schemes hide it and clear the port. A scheme
    /// outside the four constants throws, so every value bound to ServerScheme must be one of them.
    /// </summary>
    private void OnServerSchemeChanged(string newValue)
    {
        (ShowPortConfiguration, ServerPort) = newValue switch
                                              {
                                                  SSL => (true, (ushort?)443),
                                                  Binary => (true, (ushort?)6487),
                                                  HTTP => (false, null),
                                                  HTTPS => (false, null),
                                                  _ => throw new InvalidOperationException($"Unknown scheme {newValue}")
                                              };
    }

    public ConnectionInfoDialog(ConnectionInfoFacet connection,
                                ReadOnlyObservableCollection<ServerEnvironment> environments,
                                IAvalancheConnection avalanche,
                                ConnectionPoint connectionPoint,
                                bool impersonationAllowed = false,
                                bool canChangeMT = false)
    {
        // Only the facet is checked; the other arguments are used as given.
        ExceptionHelpers.ThrowIfNull(connection, nameof(connection));

        _firstConnectionPoint = connectionPoint;

        _connectionLog = new ObservableCollection<ConnectionLogEntry>();
        ConnectionLog = new ReadOnlyObservableCollection<ConnectionLogEntry>(_connectionLog);
        // UserName shows "user/impersonated" while impersonating, otherwise just the user taken
        // from the auth claims.
        string? username = IdentityClaims.ExtractUsername(connection.GetAuthData());

        string claims = !string.IsNullOrEmpty(connection.ImpersonatedAs)
                            ? username + @"/" + connection.ImpersonatedAs
                            : username;

        (string? environmentName, string? avalancheAddress) = (connection.ServerSet.Environment?.Name ?? connection.EnvironmentName,
                                                               connection.ServerSet.AvalancheBootstrapAddress ?? connection.ServerSet.AvalancheServerStrings.FirstOrDefault());

        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Environments = environments;
        HasEnvironments = environments.Any();

        UserName = claims;
        // Falls back to the first listed environment's name when the connection has no environment
        // name.
        CurrentEnvironment = environmentName ?? Environments.FirstOrDefault().Name;

        // Preselects the entry for the current environment so that Confirm sees no change and does
        // not switch unless the user picks another.
        EnvironmentToSwitchTo = Environments.FirstOrDefault(e => e.Name == CurrentEnvironment);

        AvalancheAddress = avalancheAddress;

        ConnectionStatus = connection.AllOk ? ConnectionStatus.Connected : ConnectionStatus.Disconnected;

        // Reset here; only the cancel-impersonation button sets it to true.
        StopImpersonating = false;

        ImpersonationAllowed = impersonationAllowed;
        CanChangeMT = canChangeMT;

        CurrentMTAddress = connectionPoint.Host;

        (ServerScheme, ServerPort) = connectionPoint switch
                                     {
                                         ConnectionPoint.BinaryConnectionPoint bin => (Binary, (ushort?)bin.Port),
                                         ConnectionPoint.SslBinaryConnectionPoint ssl => (SSL, (ushort?)ssl.Port),
                                         ConnectionPoint.HttpConnectionPoint http => (http.IsHttps ? HTTPS : HTTP, null),
                                         _ => throw new InvalidOperationException($"Invalid scheme {ServerScheme}")
                                     };

        _connection = connection;
        _avalanche = avalanche;

        // Unsubscribed in OnClosed so the facet does not keep calling into a closed window.
        _connection.StatusChanged += OnConnectionStatusChanged;
        __trace.TraceInformation("Opening as " + claims);

        // A missing environment only gets a trace warning; the dialog still opens.
        if (HasEnvironments && CurrentEnvironment == null)
        {
            TraceSources.TraceWarning(__trace, "Current environment is null.");
        }

        // Copy and Help are routed to the log entry passed as the command parameter, for the
        // template's per-entry actions.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, OnCopyLogEntryExecute));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, OnBrowserLogEntryExecute));
    }

    /// <summary>
    /// Copies the entry's error message, or the exception type name when the message is empty, so
    /// the clipboard never receives an empty string.
    /// </summary>
    private void OnCopyLogEntryExecute(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is ConnectionLogEntry cle)
        {
            string message = string.IsNullOrEmpty(cle.Error.Message) ? cle.Error.GetType().Name : cle.Error.Message;
            Clipboard.SetText(message);
        }
    }

    private void OnBrowserLogEntryExecute(object sender, ExecutedRoutedEventArgs e)
    {
        // A socket error is described by its error code and message, any other error by its type
        // name and the entry's text; the result is escaped and opened as a web search in the
        // default browser. Any failure to start the browser is ignored.
        if (e.Parameter is ConnectionLogEntry cle)
        {
            string? type = cle.Error is SocketException se
                               ? $"{nameof(SocketException)} ErrorCode {se.ErrorCode} {se.Message}"
                               : cle.Error.GetType().Name + @" " + cle.Message;
            string search = Uri.EscapeDataString(type);

            string search0 = $"https://google.com/search?q={search}";

            try
            {
                Process.Start(search0 ?? "");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Call this when a reconnect begins: the status becomes Connecting, OnConnectionStatusChanged
    /// later closes the dialog on success, and closing the window early runs onCancel.
    /// </summary>
    public void StartConnecting(Action onCancel)
    {
        __trace.TraceInformation("Connecting ...");

        _onCancel = onCancel;
        ConnectionStatus = ConnectionStatus.Connecting;
    }

    /// <summary>
    /// Each template-part setter detaches its handler from the old part before attaching it to the
    /// new one, so reapplying the template never leaves handlers on discarded parts or subscribes
    /// the same part twice.
    /// </summary>
    private HintTextBox ImpersonationTextBox
    {
        set
        {
            if (!ReferenceEquals(_impersonationTextBox, value))
            {
                if (_impersonationTextBox != null)
                {
                    _impersonationTextBox.ClearButtonClicked -= OnHintTextBoxClick;
                }

                _impersonationTextBox = value;

                if (_impersonationTextBox != null)
                {
                    _impersonationTextBox.ClearButtonClicked += OnHintTextBoxClick;
                }
            }
        }
    }

    private HintTextBox MTAdressBox
    {
        set
        {
            if (!ReferenceEquals(_mtAdressBox, value))
            {
                if (_mtAdressBox != null)
                {
                    _mtAdressBox.ClearButtonClicked -= OnHintTextBoxClick;
                }

                _mtAdressBox = value;

                if (_mtAdressBox != null)
                {
                    _mtAdressBox.ClearButtonClicked += OnHintTextBoxClick;
                }
            }
        }
    }

    private Button CancelImpersonationButton
    {
        set
        {
            if (!ReferenceEquals(_cancelImpersonationButton, value))
            {
                if (_cancelImpersonationButton != null)
                {
                    _cancelImpersonationButton.Click -= OnCancelImpersonationRequested;
                }

                _cancelImpersonationButton = value;

                if (_cancelImpersonationButton != null)
                {
                    _cancelImpersonationButton.Click += OnCancelImpersonationRequested;
                }
            }
        }
    }

    private Button ConfirmButton
    {
        set
        {
            if (!ReferenceEquals(_confirmButton, value))
            {
                if (_confirmButton != null)
                {
                    _confirmButton.Click -= OnConfirmButtonClick;
                }

                _confirmButton = value;

                if (_confirmButton != null)
                {
                    _confirmButton.Click += OnConfirmButtonClick;
                }
            }
        }
    }

    /// <summary>
    /// A window closed mid-attempt runs the cancel callback given to StartConnecting; once the
    /// status has left Connecting, closing has no side effect.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (ConnectionStatus == ConnectionStatus.Connecting)
        {
            _onCancel?.Invoke();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _connection.StatusChanged -= OnConnectionStatusChanged;
        base.OnClosed(e);
    }

    /// <summary>
    /// Impersonated is set here, before the parts are looked up, so bindings on the template see
    /// the right impersonation state.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        Impersonated = !string.IsNullOrEmpty(_connection.ImpersonatedAs);

        ImpersonationTextBox = this.FindVisualChild<HintTextBox>(__impersonationTextBoxName);
        MTAdressBox = this.FindVisualChild<HintTextBox>(__mTAdressBoxName);
        CancelImpersonationButton = this.FindVisualChild<Button>(__cancelImpersonationButtonName);
        ConfirmButton = this.FindVisualChild<Button>(__confirmButtonName);
    }

    /// <summary>
    /// The clear button of either text box also clears the matching error message; the sender tells
    /// which box was cleared.
    /// </summary>
    private void OnHintTextBoxClick(object sender, RoutedEventArgs e)
    {
        if (sender == _impersonationTextBox)
        {
            ImpersonationErrorMessage = null;
        }

        if (sender == _mtAdressBox)
        {
            MTErrorMessage = null;
        }
    }

    /// <summary>
    /// Accepts the dialog without setting Result; the caller tells this case apart by
    /// StopImpersonating.
    /// </summary>
    private void OnCancelImpersonationRequested(object sender, RoutedEventArgs e)
    {
        StopImpersonating = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: binding validation on the impersonation
    /// box, the MT address format, the username check against Avalanche, then building the server
    /// set. Only when all pass does it set Result and close. The await resumes on the UI thread, so
    /// the dialog's properties can be set after it.
    /// </summary>
    private async void OnConfirmButtonClick(object sender, RoutedEventArgs e)
    {
        // ImpersonatedUserName never returns null, so Trim needs no null check; blank input means
        // no impersonation.
        string username = ImpersonatedUserName.Trim();

        bool shouldImpersonate = !string.IsNullOrEmpty(username);
        // A switch is only requested when environments exist and the picked one differs by name
        // from the current one.
        bool shouldSwitchEnv = HasEnvironments &&
                               EnvironmentToSwitchTo != null &&
                               CurrentEnvironment != EnvironmentToSwitchTo.Name;

        bool hasImpersonationError = Validation.GetHasError(_impersonationTextBox);

        if (hasImpersonationError)
        {
            ImpersonationErrorMessage = @"Impersonation username contains invalid characters";
            return;
        }

        bool isValid = ValidateMT(MTAddressToSwitchTo);

        if (!isValid)
        {
            MTErrorMessage = @"Invalid url for MT address";
            return;
        }

        // The username is checked even when it is empty; any response other than the expected
        // success text is shown as the impersonation error and blocks the dialog from closing.
        if (!await CheckUsername(username))
        {
            return;
        }

        ServerSet? serverSet;
        try
        {
            // A scheme that cannot be resolved surfaces as InvalidOperationException and is shown
            // as an invalid MT address rather than propagating.
            serverSet = GetServerSetIfNeeded();
        }
        catch (InvalidOperationException)
        {
            MTErrorMessage = @"Invalid url for MT address";
            return;
        }

        // An unchanged environment is reported as ServerEnvironment.Default, and ServerSet stays
        // null when the MT address is blank or unchanged.
        Result = new ConnectionInfoDialogResult
                 {
                     ImpersonateAs = shouldImpersonate
                                         ? username
                                         : null,
                     Environment = shouldSwitchEnv
                                       ? EnvironmentToSwitchTo
                                       : ServerEnvironment.Default,
                     ServerSet = serverSet
                 };
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Parses the typed MT address into a scheme, host and port, filling gaps from the dialog's
    /// ServerScheme and ServerPort, and returns a new server set only when the result differs from
    /// the first connection point. A blank address returns null at once.
    /// </summary>
    private ServerSet? GetServerSetIfNeeded()
    {
        if (string.IsNullOrWhiteSpace(MTAddressToSwitchTo))
        {
            return null;
        }

        string scheme = ServerScheme!;
        ushort? port = ServerPort!;
        string? host = null;

        try
        {
            // The spec's "bin" and "sbin" schemes map to Binary and SSL; any other scheme must
            // match one of the constants ignoring case.
            ConnectionPoint.ConnectionPointSpec? c = ConnectionPoint.SplitServerString(MTAddressToSwitchTo.Trim());
            if (c.HasValue)
            {
                if (!string.IsNullOrEmpty(c.Value.Scheme))
                {
                    string specScheme = c.Value.Scheme;
                    // An unmatched scheme comes out of FirstOrDefault as null and then fails the
                    // scheme switch further down, which throws InvalidOperationException.
                    scheme = specScheme switch
                             {
                                 "bin" => ConnectionInfoDialog.Binary,
                                 "sbin" => ConnectionInfoDialog.SSL,
                                 not null
                                     => ConnectionInfoDialog.Schemes.FirstOrDefault(x => x.Equals(specScheme, StringComparison.OrdinalIgnoreCase))!,
                                 _ => throw new InvalidOperationException("Invalid scheme" + scheme)
                             };
                }

                if (c.HasValue)
                {
                    // A port of -1 leaves the dialog's ServerPort in place; any other port from
                    // the spec replaces it.
                    if (c.Value.Port != (int?)(-1))
                    {
                        port = c.Value.Port;
                    }
                }

                host = c.Value.Host;
            }
        }
        catch (Exception)
        {
            // If parsing throws, the scheme is cleared, so the switch below throws
            // InvalidOperationException and the caller reports an invalid MT address.
            scheme = null;
            port = null;
            host = null;
        }

        // With no parsed host the trimmed raw input is used as the host.
        string address = host ?? MTAddressToSwitchTo.Trim();

        // Binary and SSL keep the port; the HTTP schemes always drop it.
        ConnectionPoint.ConnectionPointSpec connPoint = scheme switch
                                                        {
                                                            Binary => new ConnectionPoint.ConnectionPointSpec("bin", address, port),
                                                            SSL => new ConnectionPoint.ConnectionPointSpec("sbin", address, port),
                                                            HTTP => new ConnectionPoint.ConnectionPointSpec(Uri.UriSchemeHttp, address, null),
                                                            HTTPS => new ConnectionPoint.ConnectionPointSpec(Uri.UriSchemeHttps, address, null),
                                                            _ => throw new InvalidOperationException($"Invalid scheme {ServerScheme}")
                                                        };

        // The address counts as new when the scheme differs from the first connection point's,
        // when a binary or SSL port differs, or when the host differs ignoring case and leading or
        // trailing slashes. For example, first point bin on port 6487 host "mt1/" and input "MT1"
        // as Binary with port 6487 gives false, so no new server set is made.
        bool shouldUseNewMt = _firstConnectionPoint.Match(bin => connPoint.Scheme != "bin" || connPoint.Port != bin.Port,
                                                          http => connPoint.Scheme != (http.IsHttps
                                                                                           ? Uri.UriSchemeHttps
                                                                                           : Uri.UriSchemeHttp),
                                                          ssl => connPoint.Scheme != "sbin" || connPoint.Port != ssl.Port
                                             ) ||
                              !_firstConnectionPoint.Host.Trim('/')
                                                    .Equals(connPoint.Host.Trim('/'), StringComparison.OrdinalIgnoreCase);
        return shouldUseNewMt
                   ? MakeNewServerSetBasedOnConnectionPointSpec(connPoint)
                   : null;
    }

    /// <summary>
    /// The spec's string form becomes the MT server list; if it matches the current server set's MT
    /// strings, null is returned. Otherwise every other setting of the current set is carried over,
    /// and the name gets "_" plus the first server string appended.
    /// </summary>
    private ServerSet? MakeNewServerSetBasedOnConnectionPointSpec(ConnectionPoint.ConnectionPointSpec connectionPointSpec)
    {
        var list = connectionPointSpec.ToString().AsEnumerable();
        if (_connection.ServerSet.MtServerStrings?.SequenceEqual(list) == true)
        {
            return null;
        }

        string first = list!.First();
        ServerSet current = _connection.ServerSet;
        return new ServerSet(current.Source, current.Name + "_" + first, list, current.AvalancheServerStrings, current.NewsPageProvider, current.Environment, current.AvalancheConnectionLimit, current.LocalSymbolsSupported, current.LocalCurvesSupported);
    }

    /// <summary>
    /// Success is recognised only by the exact text "Authenticated."; any other response text
    /// becomes the error shown under the impersonation box.
    /// </summary>
    private async Task<bool> CheckUsername(string username)
    {
        string response = await OidcAuthenticationManager.CheckValidity(_avalanche, username);

        if(response == "Authenticated.")
        {
            return true;
        }

        ImpersonationErrorMessage = response;
        return false;
    }

    /// <summary>
    /// A blank address passes, meaning keep the current MT; otherwise the string only has to form a
    /// relative or absolute URI.
    /// </summary>
    private bool ValidateMT(string? url)
    {
        return string.IsNullOrWhiteSpace(url) || Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out _);
    }

    /// <summary>
    /// The clicked menu item's data context must be a ServerEnvironment; it becomes the environment
    /// Confirm will switch to.
    /// </summary>
    private void OnMenuItemClick(object sender, RoutedEventArgs e)
    {
        var menuItem = e.OriginalSourceOrVisualParent<MenuItem>();
        var environment = (ServerEnvironment)menuItem.DataContext;

        EnvironmentToSwitchTo = environment;
    }

    /// <summary>
    /// A successful reconnect while Connecting logs success, disables the window for three seconds
    /// and then closes it. A failure during Connecting leaves the status unchanged so the attempt
    /// can still succeed; outside Connecting a failure shows Disconnected.
    /// </summary>
    private async void OnConnectionStatusChanged(ReconnectReason obj)
    {
        // Read before the status is overwritten, since it decides whether success closes the
        // dialog.
        bool wasConnecting = ConnectionStatus == ConnectionStatus.Connecting;

        __trace.TraceInformation($@"Connection changed status to {(_connection.AllOk ? "connected" : "disconnected")} due to {obj}");

        if (_connection.AllOk)
        {
            ConnectionStatus = ConnectionStatus.Connected;

            if (wasConnecting)
            {
                Log("Successfully connected.");
                TimeSpan delay = TimeSpan.FromSeconds(3);
                __trace.TraceInformation($"Closing after {delay.TotalSeconds} seconds");

                IsEnabled = false;
                await Task.Delay(delay);
                Close();
            }
        }
        else if (ConnectionStatus != ConnectionStatus.Connecting)
        {
            ConnectionStatus = ConnectionStatus.Disconnected;
        }
    }

    /// <summary>
    /// Each entry goes both to the trace source and to the log list bound through ConnectionLog.
    /// </summary>
    public void Log(string message, Exception? exception = null)
    {
        __trace.TraceInformation(message);
        _connectionLog.Add(new ConnectionLogEntry(message, exception));
    }

    /// <summary>
    /// Entry for an error alone: the exception message goes to the trace, while the entry gets
    /// empty text and keeps the exception.
    /// </summary>
    public void Log(Exception exception)
    {
        __trace.TraceInformation(exception.Message);
        _connectionLog.Add(new ConnectionLogEntry(string.Empty, exception));
    }

    public ReadOnlyObservableCollection<ServerEnvironment> Environments { get; }

    /// <summary>
    /// Raises HasActions too, since that value is derived from this one.
    /// </summary>
    public bool HasEnvironments
    {
        get => _hasEnvironments;
        set
        {
            if (_hasEnvironments != value)
            {
                _hasEnvironments = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasEnvironments)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasActions)));
            }
        }
    }

    public bool ImpersonationAllowed
    {
        // True when impersonation was allowed or the user is already impersonating, so an
        // impersonated session still shows the impersonation area.
        get => _impersonationAllowed || (!_impersonationAllowed && _impersonated);
        set
        {
            _impersonationAllowed = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImpersonationAllowed)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasActions)));
        }
    }

    /// <summary>
    /// False only when there are no environments, the MT cannot be changed and impersonation is not
    /// shown.
    /// </summary>
    public bool HasActions => HasEnvironments || CanChangeMT || ImpersonationAllowed;

    public ServerEnvironment EnvironmentToSwitchTo
    {
        get => (ServerEnvironment)GetValue(EnvironmentToSwitchToProperty);
        private set
        {
            SetValue(EnvironmentToSwitchToProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnvironmentToSwitchTo)));
        }
    }

    /// <summary>
    /// Null is stored and returned as an empty string, so readers never see null.
    /// </summary>
    public string? ImpersonatedUserName
    {
        get
        {
            string? result = (string?)GetValue(ImpersonatedUserNameProperty);
            if (result == null)
            {
                return string.Empty;
            }

            return result;
        }
        set
        {
            SetValue(ImpersonatedUserNameProperty, value ?? string.Empty);
        }
    }

    public string ConnectionStatusToolTipText
    {
        get => (string)GetValue(ConnectionStatusToolTipTextProperty);
        set
        {
            SetValue(ConnectionStatusToolTipTextProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionStatusToolTipText)));
        }
    }

    public string UserName
    {
        get => (string)GetValue(UserNameProperty);
        set
        {
            SetValue(UserNameProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
        }
    }

    public ConnectionStatus ConnectionStatus
    {
        get => (ConnectionStatus)GetValue(ConnectionStatusProperty);
        set
        {
            SetValue(ConnectionStatusProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionStatus)));
        }
    }

    public string AvalancheAddress
    {
        get => (string)GetValue(AvalancheAddressProperty);

        set
        {
            SetValue(AvalancheAddressProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvalancheAddress)));
        }
    }

    public string CurrentMTAddress
    {
        get => (string)GetValue(MiddleTierAddressProperty);

        set
        {
            SetValue(MiddleTierAddressProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentMTAddress)));
        }
    }

    /// <summary>
    /// Neither ServerPort nor ServerScheme raises PropertyChanged; bindings rely on the dependency
    /// property change alone.
    /// </summary>
    public ushort? ServerPort
    {
        get => (ushort?)GetValue(ServerPortProperty);
        set => SetValue(ServerPortProperty, value);
    }

    public string? ServerScheme
    {
        get => (string?)GetValue(ServerSchemeProperty);
        set => SetValue(ServerSchemeProperty, value);
    }

    public bool ShowPortConfiguration
    {
        get => (bool)GetValue(ShowConfigProperty);
        private set => SetValue(__showConfigPropertyKey, value);
    }

    public string? MTAddressToSwitchTo
    {
        get => (string)GetValue(MtAddressToSwitchToProperty);
        set
        {
            SetValue(MtAddressToSwitchToProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MTAddressToSwitchTo)));
        }
    }

    /// <summary>
    /// Only HasActions is raised here, since CanChangeMT is one of its inputs.
    /// </summary>
    public bool CanChangeMT
    {
        get => (bool)GetValue(CanChangeMTProperty);
        private set
        {
            SetValue(CanChangeMTProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasActions)));
        }
    }

    public string CurrentEnvironment
    {
        get => (string?)GetValue(CurrentEnvironmentProperty);

        set
        {
            SetValue(CurrentEnvironmentProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentEnvironment)));
        }
    }

    public string? ImpersonationErrorMessage
    {
        get => (string?)GetValue(ImpersonationErrorMessageProperty);
        private set
        {
            SetValue(ImpersonationErrorMessageProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImpersonationErrorMessage)));
        }
    }

    public bool ActionsEnabled
    {
        get => (bool)GetValue(ActionsEnabledProperty);
        set => SetValue(ActionsEnabledProperty, value);
    }

    /// <summary>
    /// Unlike ImpersonationAllowed, this is false while impersonating, so a new impersonation
    /// cannot be started on top of one.
    /// </summary>
    public bool CanImpersonate => _impersonationAllowed && !_impersonated;

    /// <summary>
    /// Notifications are raised even when the value is unchanged, including those for the three
    /// properties derived from it.
    /// </summary>
    public bool Impersonated
    {
        get => _impersonated;
        set
        {
            if (_impersonated != value)
            {
                _impersonated = value;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasActions)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImpersonationAllowed)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanImpersonate)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Impersonated)));
        }
    }

    public bool StopImpersonating { get; private set; }

    public string? MTErrorMessage
    {
        get => (string?)GetValue(MTErrorMessageProperty);
        private set
        {
            SetValue(MTErrorMessageProperty, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MTErrorMessage)));
        }
    }

    /// <summary>
    /// Null until Confirm passes every check; stays null when the dialog closes any other way.
    /// </summary>
    public ConnectionInfoDialogResult? Result { get; private set; }

    public ReadOnlyObservableCollection<ConnectionLogEntry> ConnectionLog { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A non-ConnectionStatus value yields UnsetValue so the binding falls back; converting back is
    /// not supported.
    /// </summary>
    private sealed class GridColumnWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ConnectionStatus connectionStatus)
            {
                return connectionStatus == ConnectionStatus.Connecting
                           ? parameter
                           : 0.0;
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
