/*
 * Runs a staged login window: the user enters credentials, the dialog waits while a background
 * loader fetches per-user bootstrap parameters, and then it may show a list of environments before
 * closing with a dialog result. Every credentials change (typed username, masked or revealed
 * password, or the Credentials setter) goes through OnCredentialsChanged, which resets the
 * environment list and, in bootstrap mode, starts a new loader request. Loader status changes come
 * back through OnBootstrapLoaderPropertyChanged, which ignores results for stale credentials and
 * moves the stage forward or back. GoToStage swaps the confirm and back button handlers for each
 * stage. The resulting ServerSet comes from the chosen mode: either the selected server set, or
 * the bootstrap parameters combined with the selected environment.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Security;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Ellevo.Windows.Controls.Data
{
    using ServerEnvironment = Ellevo.Connectivity.IpcClient.ServerEnvironment;

    /// <summary>
    /// Template parts looked up in OnApplyTemplate. The confirm and back buttons must be present in
    /// the template, because the handler attach and detach code uses them directly once a stage is
    /// set.
    /// </summary>
    [TemplatePart(Name = CredentialsSelectorName, Type = typeof(Selector))]
    [TemplatePart(Name = UsernameTextBoxName, Type = typeof(TextBox))]
    [TemplatePart(Name = PasswordTextBoxName, Type = typeof(TextBox))]
    [TemplatePart(Name = PasswordMaskedTextBoxName, Type = typeof(PasswordBox))]
    [TemplatePart(Name = ConfirmButtonName, Type = typeof(ButtonBase))]
    [TemplatePart(Name = BackButtonName, Type = typeof(ButtonBase))]
    public class LoginDialog : WindowEx, INotifyPropertyChanged, IDisposable
    {
        #region Fields

        /// <summary>
        /// Part names passed to GetTemplateChild. The environment list box is looked up by name in
        /// OnApplyTemplate even though it has no TemplatePart attribute.
        /// </summary>
        private const string ConfirmButtonName = "PART_ConfirmButton";
        private const string BackButtonName = "PART_BackButton";
        private const string CredentialsSelectorName = "PART_CredentialsSelector";
        private const string UsernameTextBoxName = "PART_UsernameTextBox";
        private const string PasswordTextBoxName = "PART_PasswordTextBox";
        private const string PasswordMaskedTextBoxName = "PART_PasswordMaskedTextBox";
        private const string EnvironmentsSelectionListBoxName = "PART_EnvironmentSelectionListBox";
        private const string EnableSSOButtonName = "PART_EnableSSOButton";
        /// <summary>
        /// Whenever _environments is populated, its first entry is the shared default entry, so
        /// index 0 means no specific environment. SelectedEnvironment returns null for it.
        /// </summary>
        private const int DefaultEnvironmentIndex = 0;

        /// <summary>
        /// Only read in OnApplyTemplate. When false, the back handler for the starting stage is not
        /// attached at template time.
        /// </summary>
        private readonly bool _enableBackToInitialStage = true;

        public static readonly DependencyProperty UsernameProperty;
        public static readonly DependencyProperty AllowUsernameChangeProperty;
        public static readonly DependencyProperty ErrorMessageProperty;
        public static readonly DependencyProperty SaveCredentialsProperty;
        public static readonly DependencyProperty RevealPasswordProperty;
        public static readonly DependencyProperty ServerNameProperty;
        public static readonly DependencyProperty BackgroundImageProperty;
        public static readonly DependencyProperty CompanyLogoProperty;
        public static readonly DependencyProperty ProductLogoProperty;
        public static readonly DependencyProperty VersionStringProperty;
        public static readonly DependencyProperty CopyrightStringProperty;
        public static readonly DependencyProperty LoginFieldsMarginProperty;
        public static readonly DependencyProperty CopyrightTextMarginProperty;
        public static readonly DependencyProperty LoginFieldsAlignmentProperty;
        public static readonly DependencyProperty ProductTitleProperty;
        public static readonly DependencyProperty LogoVisibilityProperty;
        public static readonly DependencyProperty HeadlineVisibilityProperty;
        public static readonly DependencyProperty ContactSupportUrlProperty;

        /// <summary>
        /// Each read-only dependency property pairs a private key, used by the private setters,
        /// with a public identifier used for bindings.
        /// </summary>
        private static readonly DependencyPropertyKey __environmentsPropertyKey;
        public static readonly DependencyProperty EnvironmentsProperty;
        private static readonly DependencyPropertyKey __environmentSelectionEnabledPropertyKey;
        public static readonly DependencyProperty EnvironmentSelectionEnabledProperty;
        private static readonly DependencyPropertyKey __isEnvironmentSelectionVisiblePropertyKey;
        public static readonly DependencyProperty IsEnvironmentSelectionVisibleProperty;
        public static readonly DependencyProperty SelectedEnvironmentIndexProperty;
        public static readonly DependencyProperty SavedEnvironmentUnrecognizedProperty;
        public static readonly DependencyProperty UnrecognizedEnvironmentAlertTextProperty;

        private static readonly DependencyPropertyKey __stagePropertyKey;
        public static readonly DependencyProperty StageProperty;

        private static readonly DependencyPropertyKey __environmentsStatusPropertyKey;
        public static readonly DependencyProperty EnvironmentsStatusProperty;

        private static readonly DependencyPropertyKey __serverSetProviderPropertyKey;
        public static readonly DependencyProperty ServerSetProviderProperty;

        //// Template parts
        private Selector _credentialsSelector = null;
        private ButtonBase _confirmButton = null;
        private ButtonBase _backButton = null;
        private TextBox _passwordTextBox = null;
        private ItemsControl _environmentsListBox = null;
        /// <summary>
        /// Stage panels found by fixed names that are not part constants. They are cast directly,
        /// so an element with that name that is not a Panel makes OnApplyTemplate throw.
        /// </summary>
        private Panel _credentialsInputFormStagePanel = null;
        private Panel _awaitingEnvironmentsStagePanel = null;
        private Panel _environmentSelectionStagePanel = null;

        /// <summary>
        /// The last username and password seen by OnCredentialsChanged. New values are compared
        /// against them to decide whether to restart loading. The password copy belongs to this
        /// dialog and is disposed when replaced through PreviousPassword.
        /// </summary>
        private System.Security.SecureString _previousPassword = null;
        private string _previousUsername = null;

        /// <summary>
        /// Parameters from the last synchronized loader result. While this is null, BootstrapParams
        /// yields an empty sequence.
        /// </summary>
        private KeyValuePair<string, string>[] _bootstrapParams;
        /// <summary>
        /// Non-zero only while the dialog itself writes Username or the visible password TextBox.
        /// The change handlers check them so they do not treat that write as user input.
        /// </summary>
        private int _settingUsernameDirect = 0, _settingPasswordTextBoxDirect = 0;

        /// <summary>
        /// An environment remembered from an earlier session, together with the user it belongs to.
        /// It shapes the list only while HaveSavedEnvironmentForUser matches the current username.
        /// BackFromEnvironmentSelection clears it.
        /// </summary>
        private string _savedEnvironmentUser;
        private ServerEnvironment? _savedEnvironment;

        /// <summary>
        /// One shared default entry. It is inserted as element 0 of every rebuilt list, and
        /// selection code recognizes it by comparing Id values.
        /// </summary>
        private static readonly LoginDialogEnvironmentInfo __defaultEnvironmentInfo;

        private readonly bool _allowAutoLoginOption;
        /// <summary>
        /// Set only by the bootstrap constructor that takes no initial environment. When true, a
        /// successful load only stores parameters and returns to the credentials stage, and
        /// ConfirmCredentials closes without waiting for environments.
        /// </summary>
        private readonly bool _supressEnvironmentSelection;
        private readonly string _bootstrapServerOverride;
        /// <summary>
        /// Assigned only by the bootstrap constructors. In the other modes OnCredentialsChanged
        /// returns early, and CancelLoading uses a null-conditional call.
        /// </summary>
        private readonly BootstrapLoader _bootstrapLoader;
        private readonly PasswordBoxHelper _passwordStore;
        /// <summary>
        /// Filled only by the constructor that receives predefined server sets. Servers wraps it
        /// read-only.
        /// </summary>
        private readonly SuppressableObservableCollection<ServerSet> _serverSets;
        private readonly SuppressableObservableCollection<LoginDialogEnvironmentInfo> _environments;
        private readonly string UserAgent;
        #endregion Fields

        /// <summary>
        /// Registers all dependency properties through a chained helper. Each Register call returns
        /// the helper, which is reassigned every time, so the field order here is the registration
        /// order.
        /// </summary>
        static LoginDialog()
        {
            // The default entry is built once with the fixed name and flags. Every list rebuild
            // reuses this same instance rather than creating a new one.
            __defaultEnvironmentInfo = new LoginDialogEnvironmentInfo(new ServerEnvironment("Default environment", string.Empty), true, false, false);
            PropertyHelper<LoginDialog> __typeHelper = default(PropertyHelper<LoginDialog>);

            __typeHelper = __typeHelper.Register(ref UsernameProperty, nameof(Username), "", FrameworkPropertyMetadataOptions.None
                                                , new PropertyChangedCallback(OnUsernameChanged));
            __typeHelper = __typeHelper.Register(ref AllowUsernameChangeProperty, nameof(AllowUsernameChange), true, FrameworkPropertyMetadataOptions.None
                                                 , new PropertyChangedCallback(OnAllowUsernameChangePropertyChanged));
            __typeHelper = __typeHelper.Register(ref ErrorMessageProperty, nameof(ErrorMessage), "", FrameworkPropertyMetadataOptions.None
                                                );
            // The default is Forgot. SetCredentialsSelector binds the selector's SelectedIndex to
            // this property through CredentialsConverter.
            __typeHelper = __typeHelper.Register(ref SaveCredentialsProperty, nameof(SaveCredentials), PasswordSaveMethod.Forgot, FrameworkPropertyMetadataOptions.None
                                                );
            __typeHelper = __typeHelper.Register(ref RevealPasswordProperty, nameof(RevealPassword), false, FrameworkPropertyMetadataOptions.None
                                                , new PropertyChangedCallback(OnRevealPasswordPropertyChanged));
            // The identifier is ServerNameProperty, but the registered name is SelectedServer.
            // Bindings must use the registered name.
            __typeHelper = __typeHelper.Register<ServerSet>(ref ServerNameProperty, nameof(SelectedServer), null, FrameworkPropertyMetadataOptions.None
                                                );
            __typeHelper = __typeHelper.Register<Image>(ref BackgroundImageProperty, nameof(BackgroundImage));
            __typeHelper = __typeHelper.Register<ImageSource>(ref CompanyLogoProperty, nameof(CompanyLogo));
            __typeHelper = __typeHelper.Register<ImageSource>(ref ProductLogoProperty, nameof(ProductLogo));
            __typeHelper = __typeHelper.Register<string>(ref VersionStringProperty, nameof(VersionString), null, FrameworkPropertyMetadataOptions.None);
            __typeHelper = __typeHelper.Register<string>(ref CopyrightStringProperty, nameof(CopyrightString), null, FrameworkPropertyMetadataOptions.None);
            __typeHelper = __typeHelper.Register<string>(ref ProductTitleProperty, nameof(ProductTitle), null, FrameworkPropertyMetadataOptions.None);
            __typeHelper = __typeHelper.Register(ref LoginFieldsMarginProperty, nameof(LoginFieldsMargin), new Thickness(0, 135, 0, 0), FrameworkPropertyMetadataOptions.None);
            __typeHelper = __typeHelper.Register(ref CopyrightTextMarginProperty, nameof(CopyrightTextMargin), new Thickness(18, 25, 0, 10));
            __typeHelper = __typeHelper.Register(ref LoginFieldsAlignmentProperty, nameof(LoginFieldsAlignment), HorizontalAlignment.Center, FrameworkPropertyMetadataOptions.None);

            // Stage is read-only from outside and starts at EnteringCredentials. Its callback logs
            // the transition and moves focus to the new stage's main input.
            __typeHelper = __typeHelper.RegisterReadOnly(ref __stagePropertyKey, ref StageProperty, nameof(Stage), LoginStage.EnteringCredentials, FrameworkPropertyMetadataOptions.None
                                                        , new PropertyChangedCallback(OnStagePropertyChanged));

            __typeHelper = __typeHelper.RegisterReadOnly<ReadOnlyObservableCollection<LoginDialogEnvironmentInfo>>(ref __environmentsPropertyKey, ref EnvironmentsProperty, nameof(Environments), (ReadOnlyObservableCollection<LoginDialogEnvironmentInfo>)null );
            // The default of -1 means no selection. SelectedEnvironmentInfo returns null for it,
            // and ResetEnvironmentSelection sets it back to -1 when credentials are invalid.
            __typeHelper = __typeHelper.Register(ref SelectedEnvironmentIndexProperty, nameof(SelectedEnvironmentIndex), -1, FrameworkPropertyMetadataOptions.None
                                                , new PropertyChangedCallback(SelectedEnvironmentIndexChangedCallback));
            __typeHelper = __typeHelper.RegisterReadOnly<SynchronizationStatus?>(ref __environmentsStatusPropertyKey, ref EnvironmentsStatusProperty, nameof(EnvironmentsStatus));

            __typeHelper = __typeHelper.RegisterReadOnly<bool>(ref __environmentSelectionEnabledPropertyKey, ref EnvironmentSelectionEnabledProperty, nameof(EnvironmentSelectionEnabled));
            // Starts hidden. Only the list rebuild methods turn it on, and only when there is more
            // than the default entry.
            __typeHelper = __typeHelper.RegisterReadOnly<bool>(ref __isEnvironmentSelectionVisiblePropertyKey, ref IsEnvironmentSelectionVisibleProperty, nameof(IsEnvironmentSelectionVisible), new FrameworkPropertyMetadata(BooleanBoxes.FalseBox));

            __typeHelper = __typeHelper.Register<bool>(ref SavedEnvironmentUnrecognizedProperty, nameof(SavedEnvironmentUnrecognized));
            __typeHelper = __typeHelper.Register<string>(ref UnrecognizedEnvironmentAlertTextProperty, nameof(UnrecognizedEnvironmentAlertText));

            __typeHelper = __typeHelper.Register<Visibility>(ref LogoVisibilityProperty, nameof(LogoVisibility));
            __typeHelper = __typeHelper.Register<Visibility>(ref HeadlineVisibilityProperty, nameof(HeadlineVisibility));
            __typeHelper = __typeHelper.Register<string>(ref ContactSupportUrlProperty, nameof(ContactSupportUrl));
            __typeHelper = __typeHelper.RegisterReadOnly<ServerSetProvider>(ref __serverSetProviderPropertyKey, ref ServerSetProviderProperty, nameof(ServerSetProvider));


            // Default window size of 598 by 423. The default style key makes WPF use the
            // LoginDialog theme style, which supplies the template with the named parts.
            WidthProperty.OverrideMetadata(typeof(LoginDialog), new FrameworkPropertyMetadata(598d));
            HeightProperty.OverrideMetadata(typeof(LoginDialog), new FrameworkPropertyMetadata(423d));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LoginDialog), new FrameworkPropertyMetadata(typeof(LoginDialog)));
        }

        #region Logging
        /// <summary>
        /// Logging helpers that tag every trace message with the class name as its category.
        /// </summary>
        private const string LogCategory = nameof(LoginDialog);

        private static void Info(string msg) => TraceExt.TraceInfo(LogCategory, msg);
        private static void Warn(string msg) => TraceExt.TraceWarning(LogCategory, msg);
        private static void Error(string msg) => TraceExt.TraceError(LogCategory, msg);
        private static void ErrorWithDebugAssert(string msg) => TraceExt.TraceErrorWithDebugAssert(LogCategory, msg);
        #endregion

        #region ctor

        /// <summary>
        /// Shared base for all public constructors. It creates the environment collection and its
        /// read-only wrapper first, connects the password store so password edits reach
        /// OnCredentialsChanged, records the provider mode, and sets DataContext to the dialog so
        /// template bindings resolve against it.
        /// </summary>
        private LoginDialog(ServerSetProvider provider, bool enableAutoLoginOption, string bootstrapServerOverride)
        {
            _bootstrapServerOverride = bootstrapServerOverride;
            _allowAutoLoginOption = enableAutoLoginOption;
            _environments = new SuppressableObservableCollection<LoginDialogEnvironmentInfo>();
            // Environments is a read-only view over _environments. Rebuilding the inner list
            // updates bound controls without replacing the property value.
            Environments = new System.Collections.ObjectModel.ReadOnlyObservableCollection<LoginDialogEnvironmentInfo>(_environments);
            _passwordStore = new PasswordBoxHelper();
            _passwordStore.PasswordChanged += OnPasswordChanged;
            // The provider mode decides what ServerSet returns and whether OnCredentialsChanged
            // does anything at all.
            ServerSetProvider = provider;
            DataContext = this;
        }

        /// <summary>
        ///     ctor that loads servers from the configuration file
        /// </summary>
        public LoginDialog(bool enableAutoLoginOption = true, string bootstrapServerOverride = null, string userAgent = null)
            : this(ServerSetProvider.None, enableAutoLoginOption, bootstrapServerOverride)
        {
            // Configuration-file mode. It has no loader, so credential edits never start loading,
            // and ConfirmCredentials closes right after its single sign-on check.
            Info("Initializing... Auto login is " + (enableAutoLoginOption ? "enabled" : "disabled"));
            this.UserAgent = userAgent;
        }

        /// <summary>
        ///     ctor that performs initial credentials bootstrap
        /// </summary>
        public LoginDialog(string userAgent, ServerEnvironment? initialEnvironment = null, string initialEnvironmentUser = null, bool enableAutoLoginOption = true, bool skipCredentialsForm = false, string bootstrapServerOverride = null)
            : this(ServerSetProvider.Bootstrap, enableAutoLoginOption, bootstrapServerOverride)
        {
            Info($"Initialized with: \nuserAgent={userAgent}, bootstrap server override: {bootstrapServerOverride ?? "null"}, \nenv: {initialEnvironment?.ToString() ?? "null"}, \nauto login option: {(enableAutoLoginOption ? "enabled" : "disabled")}, \nskiping credentials form initially: {skipCredentialsForm}");
            this.UserAgent = userAgent;
            // The loader receives the user agent, the optional server override, the dialog's
            // Dispatcher and a one-second interval. Its status changes come back through
            // OnBootstrapLoaderPropertyChanged.
            _bootstrapLoader = new BootstrapLoader(userAgent, bootstrapServerOverride , this.Dispatcher, TimeSpan.FromSeconds(1));
            _bootstrapLoader.PropertyChanged += OnBootstrapLoaderPropertyChanged;
            // Setting Stage before the template exists means OnApplyTemplate attaches the
            // AwaitingEnvironments handlers. A later Credentials assignment then starts the
            // request immediately, because startImmediately defaults to Stage ==
            // AwaitingEnvironments.
            if (skipCredentialsForm)
            {
                this.Stage = LoginStage.AwaitingEnvironments;
            }
            // These must be assigned before ResetEnvironmentSelection, which reads them. With no
            // credentials yet, that call only empties the list and sets the index to -1.
            _savedEnvironment = initialEnvironment;
            _savedEnvironmentUser = initialEnvironmentUser;

            ResetEnvironmentSelection();
        }

        /// <summary>
        /// Bootstrap mode without environment choice. The loader still runs so BootstrapParams gets
        /// filled, and environment selection stays hidden throughout.
        /// </summary>
        public LoginDialog(string userAgent, bool enableAutoLoginOption = true, string bootstrapServerOverride = null)
            : this(ServerSetProvider.Bootstrap, enableAutoLoginOption, bootstrapServerOverride)
        {
            Info("Initialized with: \nuserAgent=" + userAgent + ", bootstrap server override: " + (bootstrapServerOverride ?? "null"));
            _bootstrapLoader = new BootstrapLoader(userAgent, bootstrapServerOverride, this.Dispatcher, TimeSpan.FromSeconds(1));
            _bootstrapLoader.PropertyChanged += OnBootstrapLoaderPropertyChanged;
            _supressEnvironmentSelection = true;
            IsEnvironmentSelectionVisible = false;
        }
        
        /// <summary>
        ///     ctor that gets servers from the given sets. It does not support saved credentials
        /// </summary>
        public LoginDialog(string userAgent, IEnumerable<ServerSet> serverSets, string lastUsedName, bool enableAutoLoginOption = true)
            : this(ServerSetProvider.ServersXml, enableAutoLoginOption, null)
        {
            this.UserAgent = userAgent;
            // Both checks log and then throw. An empty sequence is rejected the same way as a null
            // one.
            if (serverSets == null)
            {
                Error($"{nameof(serverSets)} cannot be null.");
                ExceptionHelpers.ThrowArgumentNull(nameof(serverSets));
            }
            if (serverSets.IsEmpty())
            {
                Error($"{nameof(serverSets)} cannot be empty.");
                ExceptionHelpers.ThrowArgumentNull(nameof(serverSets));
            }

            Info("Initialized with predefined server sets. Name of the last used set=" + lastUsedName +", auto login option=" + (enableAutoLoginOption ? "enabled" : "disabled"));
            _serverSets = new SuppressableObservableCollection<ServerSet>(serverSets);
            Servers = new System.Collections.ObjectModel.ReadOnlyObservableCollection<ServerSet>(_serverSets);
            // Picks the set whose Name exactly equals lastUsedName, using a case-sensitive
            // comparison. Otherwise it falls back to the first set, which exists because emptiness
            // was rejected above.
            this.SelectedServer = _serverSets.FirstOrDefault(set => set.Name == lastUsedName)
                                 ?? _serverSets.First();
        }
        #endregion ctor

        #region Public Properties

        /// <summary>
        /// The getter builds a new SecureCredentials from Username and the store's password,
        /// disposing the fetched SecureString right after TryMake. Callers dispose the returned
        /// value, as the using blocks in this class do.
        /// </summary>
        public SecureCredentials Credentials
        {
            get
            {
                using (var pwd = GetPassword())
                {
                    return SecureCredentials.TryMake(this.Username, pwd);
                }
            }
            // SetUsernameDirect keeps OnUsernameChanged from starting a request with the old
            // password. OnCredentialsChanged then runs once with both new values. A null value
            // gives an empty username and passes null to the store.
            set
            {
                SetUsernameDirect(value?.Username);
                SetPasswordDirect(value?.GetPassword());
                OnCredentialsChanged(this.Username, this.GetPassword());
            }
        }
        public string Username
        {
            // Never returns null. A null stored value is read as empty, and a null assignment is
            // stored as empty.
            get => GetValue(UsernameProperty) as string ?? string.Empty;
            set => SetValue(UsernameProperty, value ?? string.Empty);
        }
        public bool AllowUsernameChange
        {
            get => (bool)GetValue(AllowUsernameChangeProperty);
            set => SetValue(AllowUsernameChangeProperty, BooleanBoxes.Box(value));
        }
        public string ErrorMessage { get => GetValue(ErrorMessageProperty) as string; set => SetValue(ErrorMessageProperty, value); }
        public PasswordSaveMethod SaveCredentials { get => (PasswordSaveMethod)GetValue(SaveCredentialsProperty); set => SetValue(SaveCredentialsProperty, value); }
        public bool RevealPassword
        {
            get => (bool)GetValue(RevealPasswordProperty);
            set => SetValue(RevealPasswordProperty, BooleanBoxes.Box(value));
        }
        public ServerSet SelectedServer { get => GetValue(ServerNameProperty) as ServerSet; set => SetValue(ServerNameProperty, value); }
        public Image BackgroundImage { get => (Image)GetValue(BackgroundImageProperty); set => SetValue(BackgroundImageProperty, value); }
        public ImageSource CompanyLogo { get => (ImageSource)GetValue(CompanyLogoProperty); set => SetValue(CompanyLogoProperty, value); }
        public ImageSource ProductLogo { get => (ImageSource)GetValue(ProductLogoProperty); set => SetValue(ProductLogoProperty, value); }
        public string VersionString { get => GetValue(VersionStringProperty) as string; set => SetValue(VersionStringProperty, value); }
        public string CopyrightString { get => GetValue(CopyrightStringProperty) as string; set => SetValue(CopyrightStringProperty, value); }
        public string ProductTitle { get => (string)GetValue(ProductTitleProperty); set => SetValue(ProductTitleProperty, value); }

        public Thickness LoginFieldsMargin { get => (Thickness)GetValue(LoginFieldsMarginProperty); set => SetValue(LoginFieldsMarginProperty, value); }
        public Thickness CopyrightTextMargin { get => (Thickness)GetValue(CopyrightTextMarginProperty); set => SetValue(CopyrightTextMarginProperty, value); }
        public HorizontalAlignment LoginFieldsAlignment { get => (HorizontalAlignment)GetValue(LoginFieldsAlignmentProperty); set => SetValue(LoginFieldsAlignmentProperty, value); }

        //// READ-ONLY PROPERTIES

        public LoginStage Stage { get => (LoginStage)GetValue(StageProperty); private set => SetValue(__stagePropertyKey, value); }
        public ReadOnlyObservableCollection<LoginDialogEnvironmentInfo> Environments { get => (ReadOnlyObservableCollection<LoginDialogEnvironmentInfo>)GetValue(EnvironmentsProperty); private set => SetValue(__environmentsPropertyKey, value); }
        public int SelectedEnvironmentIndex { get => (int)GetValue(SelectedEnvironmentIndexProperty); set => SetValue(SelectedEnvironmentIndexProperty, value); }
        /// <summary>
        /// Null means no loader result yet. ConfirmCredentials treats that case as a reason to
        /// force a request right away.
        /// </summary>
        public SynchronizationStatus? EnvironmentsStatus { get => (SynchronizationStatus?)GetValue(EnvironmentsStatusProperty); private set => SetValue(__environmentsStatusPropertyKey, value.HasValue ? (object)SynchronizationStatusBoxes.Box(value.Value) : null); }
        public bool EnvironmentSelectionEnabled { get => (bool)GetValue(EnvironmentSelectionEnabledProperty); private set => SetValue(__environmentSelectionEnabledPropertyKey, BooleanBoxes.Box(value)); }
        public bool IsEnvironmentSelectionVisible { get => (bool)GetValue(IsEnvironmentSelectionVisibleProperty); private set => SetValue(__isEnvironmentSelectionVisiblePropertyKey, BooleanBoxes.Box(value)); }
        public bool SavedEnvironmentUnrecognized { get => (bool)GetValue(SavedEnvironmentUnrecognizedProperty); set => SetValue(SavedEnvironmentUnrecognizedProperty, BooleanBoxes.Box(value)); }
        public string UnrecognizedEnvironmentAlertText { get => (string)GetValue(UnrecognizedEnvironmentAlertTextProperty); set => SetValue(UnrecognizedEnvironmentAlertTextProperty, value); }
        public Visibility LogoVisibility
        {
            get => (Visibility)GetValue(LogoVisibilityProperty);
            set => SetValue(LogoVisibilityProperty, Ellevo.Presentation.VisibilityBoxes.Box(value));
        }
        public Visibility HeadlineVisibility
        {
            get => (Visibility)GetValue(HeadlineVisibilityProperty);
            set => SetValue(HeadlineVisibilityProperty, Ellevo.Presentation.VisibilityBoxes.Box(value));
        }
        public ServerSetProvider ServerSetProvider { get => (ServerSetProvider)GetValue(ServerSetProviderProperty); private set => SetValue(__serverSetProviderPropertyKey, value); }
        public string ContactSupportUrl
        {
            get => (string)this.GetValue(LoginDialog.ContactSupportUrlProperty);
            set => this.SetValue(LoginDialog.ContactSupportUrlProperty, value);
        }

        //// NON DEPENDENCY PROPERTIES

        public bool IsDefaultEnvironmentSelected => this.SelectedEnvironmentIndex == LoginDialog.DefaultEnvironmentIndex;

        /// <summary>
        /// The default entry maps to null, and so does no selection (the server sets' mode has no
        /// environments); GetBootstrapServerSet passes that null on as the selected environment.
        /// </summary>
        public ServerEnvironment? SelectedEnvironment
        {
            get
            {
                var selectedEnvInfo = this.SelectedEnvironmentInfo;
                if (selectedEnvInfo?.IsDefault != false)
                {
                    return null;
                }
                return selectedEnvInfo.Environment;
            }
        }

        /// <summary>
        /// Returns null for any index outside the list, such as -1 after a reset or before the
        /// first rebuild.
        /// </summary>
        private LoginDialogEnvironmentInfo SelectedEnvironmentInfo
        {
            get
            {
                int selectedEnvIndex = this.SelectedEnvironmentIndex;
                if (_environments.IsValidIndex(selectedEnvIndex))
                {
                    return _environments[selectedEnvIndex];
                }

                return null;
            }
        }

        /// <summary>
        /// The None and ServersXml modes both return SelectedServer. Bootstrap builds a new set on
        /// every read from the loaded parameters and the current selection.
        /// </summary>
        public ServerSet ServerSet
        {
            get
            {
                switch (this.ServerSetProvider)
                {
                    case ServerSetProvider.None:
                        return SelectedServer;
                    case ServerSetProvider.ServersXml:
                        return SelectedServer;
                    case ServerSetProvider.Bootstrap:
                        return GetBootstrapServerSet();
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Set after each synchronized load to the extracted environments, or to an empty array
        /// when extraction fails.
        /// </summary>
        public ServerEnvironment[] ServerEnvironments { get; set; }

        public IEnumerable<KeyValuePair<string, string>> BootstrapParams => _bootstrapParams ?? EmptyEnumerable<KeyValuePair<string, string>>.Instance;
        /// <summary>
        /// Set only when the user's public parameters contain an OidcAuthority. The dialog then
        /// closes with a true result without using the password.
        /// </summary>
        public bool UseSSO { get; private set; }
        public ReadOnlyObservableCollection<ServerSet> Servers { get; private set; }
        public ServerParameterSet UserParameterSet { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Resolves the template parts, rewires events that must not be attached twice, and
        /// attaches the button handlers for the current Stage. That stage may already be
        /// AwaitingEnvironments when the constructor skipped the credentials form. GoToStage
        /// depends on the buttons found here.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Replaces the selector's items and binding. The previous selector, if any, has its
            // binding and items cleared.
            this.SetCredentialsSelector(GetTemplateChild(LoginDialog.CredentialsSelectorName) as Selector);
            this.UsernameTextBox = GetTemplateChild(LoginDialog.UsernameTextBoxName) as TextBox;
            // The property setter moves the TextChanged subscription from the old text box to the
            // new one.
            this.PasswordTextBox = GetTemplateChild(LoginDialog.PasswordTextBoxName) as TextBox;
            // The masked box is stored in the password helper, which owns the password from then
            // on.
            this.PasswordMaskedTextBox = GetTemplateChild(LoginDialog.PasswordMaskedTextBoxName) as PasswordBox;

            if (this.UsernameTextBox != null)
            {
                this.UsernameTextBox.IsEnabled = this.AllowUsernameChange;
                // Leaving the username field runs the single sign-on lookup in
                // UsernameTextBox_LostKeyboardFocus.
                this.UsernameTextBox.LostKeyboardFocus += UsernameTextBox_LostKeyboardFocus;
            }

            _credentialsInputFormStagePanel = (Panel)GetTemplateChild("_enteringCredentialsStagePanel");
            _awaitingEnvironmentsStagePanel = (Panel)GetTemplateChild("_awaitingEnvironmentsStagePanel");
            _environmentSelectionStagePanel = (Panel)GetTemplateChild("_environmentsSelectionStagePanel");

            // Detaching from the previous list box first keeps a reapplied template from doubling
            // the double-click handler.
            if (_environmentsListBox != null)
            {
                _environmentsListBox.PreviewMouseLeftButtonDown -= OnEnvironmentsListBoxMouseDown;
            }

            _environmentsListBox = (ItemsControl)GetTemplateChild(LoginDialog.EnvironmentsSelectionListBoxName);

            if (_environmentsListBox != null)
            {
                _environmentsListBox.PreviewMouseLeftButtonDown += OnEnvironmentsListBoxMouseDown;
            }

            _confirmButton = GetTemplateChild(LoginDialog.ConfirmButtonName) as ButtonBase;
            _backButton = GetTemplateChild(LoginDialog.BackButtonName) as ButtonBase;

            // Only the handlers are used here; the panel is ignored.
            var (containerPanel, confirmHandler, backHandler) = GetStagePanelAndButtonHandlers(Stage);
            AttachButtonHandlers(confirmHandler, _enableBackToInitialStage ? backHandler : null);

            // Runs after the password parts are assigned so the revealed text box can be filled
            // from the store.
            this.InitPasswordControls();
        }
        /// <summary>
        /// async void focus handler that fetches public parameters for the typed username. If they
        /// name an OIDC authority, it sets UseSSO and closes with true. UserParameterSet is
        /// overwritten on every focus loss, so it reflects the last username looked up.
        /// </summary>
        private async void UsernameTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var data = await BootstrapLoader.GetUserPublicParams(this.Username, this.UserAgent, AppConfig.PublicParamsUrl);
            UserParameterSet = ServerParameterSet.From(data);
            if (!string.IsNullOrEmpty(UserParameterSet.OidcAuthority))
            {
                this.UseSSO = true;
                this.CloseWithResult(true);
            }
        }
        /// <summary>
        /// Selecting the prefilled username lets the user type over it at once.
        /// </summary>
        protected override void OnLoaded(bool isFirstLoad)
        {
            if (this.UsernameTextBox != null)
            {
                UsernameTextBox.SelectAll();
                UsernameTextBox.Focus();
            }
        }

        #endregion Public Methods

        #region Internal

        /// <summary>
        /// Enter confirms the current stage. In AwaitingEnvironments it is marked handled but does
        /// nothing. Escape closes with false while entering credentials, cancels a load while
        /// waiting, and goes back from environment selection.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                if (this.Stage == LoginStage.EnteringCredentials)
                {
                    this.ConfirmCredentials();
                }
                else if (this.Stage == LoginStage.EnvironmentsSelection)
                {
                    this.ConfirmEnvironmentSelection();
                }
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                switch (this.Stage)
                {
                    case LoginStage.EnteringCredentials:
                        this.CloseWithResult(false);
                        break;
                    case LoginStage.AwaitingEnvironments:
                        this.CancelLoading();
                        break;
                    case LoginStage.EnvironmentsSelection:
                        this.BackFromEnvironmentSelection();
                        break;
                }
            }
        }

        /// <summary>
        /// Ignores events from any other loader and unsubscribes from it. It also drops results
        /// whose credentials no longer equal the dialog's current ones, so a slow response for an
        /// earlier username or password cannot change the stage.
        /// </summary>
        private void OnBootstrapLoaderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender != _bootstrapLoader)
            {
                Warn("Stray property change callback from BootstrapLoader.");
                if (sender is BootstrapLoader strayLoader)
                {
                    strayLoader.PropertyChanged -= OnBootstrapLoaderPropertyChanged;
                }
                return;
            }

            if (!this.CheckBootstrapLoaderMatchesCurrentCredentials(_bootstrapLoader))
            {
                return;
            }

            // Only Status changes are acted on; other loader property changes fall through.
            if (NotifyPropertyChangedHelpers.MatchesWith(e, nameof(BootstrapLoader.Status), true))
            {
                this.EnvironmentsStatus = _bootstrapLoader.Status;
                switch (_bootstrapLoader.Status)
                {
                    // On success it keeps the parameters and extracts environments, using an empty
                    // array if that fails. OnNewEnvironmentsLoaded then decides whether to close
                    // or show the list. With selection suppressed, the dialog only returns to the
                    // credentials stage, which is a no-op if it is already there.
                    case SynchronizationStatus.Syncrhonized:
                        this.ErrorMessage = null;
                        _bootstrapParams = _bootstrapLoader.Parameters;
                        using (var loaderCredentials = _bootstrapLoader.GetCredentials())
                        {
                            this.TraceBootstrapParams(_bootstrapParams, loaderCredentials?.Username);
                            if (!_supressEnvironmentSelection)
                            {
                                this.ServerEnvironments = ServerSetHelpers.ExtractEnvironments(_bootstrapParams, out var environments)
                                    ? environments
                                    : EmptyArray<ServerEnvironment>.Instance;
                                this.OnNewEnvironmentsLoaded(loaderCredentials?.Username, this.ServerEnvironments);
                                return;
                            }
                            this.GoToStage(LoginStage.EnteringCredentials);
                        }
                        break;
                    // The loader's message is shown only while waiting, with a fixed fallback text
                    // if it is null. Otherwise the error is only logged. The list is reset to the
                    // default and saved entries either way.
                    case SynchronizationStatus.Error:
                        Error("Error while attempting to get bootstrap params for username '" + _bootstrapLoader.Username + "': " + _bootstrapLoader.ErrorMessage);
                        if (this.Stage == LoginStage.AwaitingEnvironments)
                        {
                            this.ErrorMessage = _bootstrapLoader.ErrorMessage ?? "Login failure...";
                        }
                        this.ResetEnvironmentSelection();
                        this.GoToStage(LoginStage.EnteringCredentials);
                        break;
                }
            }
        }

        /// <summary>
        /// Current and loader credentials are both built fresh and disposed after the comparison.
        /// </summary>
        private bool CheckBootstrapLoaderMatchesCurrentCredentials(BootstrapLoader bootstrapLoader)
        {
            using (var currentCredentials = this.Credentials)
            using (var loaderCredentials = bootstrapLoader?.GetCredentials())
            {
                return SecureCredentials.Equals(currentCredentials, loaderCredentials);
            }
        }

        /// <summary>
        /// Logs every loaded key and value pair on its own line, or a single line when there are
        /// none.
        /// </summary>
        private void TraceBootstrapParams(KeyValuePair<string, string>[] bootstrapParams, string username)
        {
            if (bootstrapParams.IsNonEmpty())
            {
                var builder = new StringBuilder().Append("Loaded bootstrap parameters for user \"").Append(username ?? "<null>").AppendLine("\":");
                foreach (var bootstrapParam in bootstrapParams)
                {
                    builder.AppendLine(bootstrapParam.ToString());
                }
                Info(builder.ToString());
                return;
            }
            Info("No bootstrap parameters found for user \"" + (username ?? "<null>") + "\".");
        }

        /// <summary>
        /// Rebuilds the list, then picks the next stage. If the user's saved environment is absent
        /// from the loaded set, a waiting dialog moves to selection so the user must choose.
        /// Otherwise, while waiting, AutoLogin or a valid selection closes with true. Outside the
        /// waiting stage only the list is refreshed.
        /// </summary>
        private void OnNewEnvironmentsLoaded(string username, ServerEnvironment[] environments)
        {
            Info("New environments loaded\n" + string.Join(System.Environment.NewLine, environments));
            this.RecreateEnvironmentSelection(username, environments);

            // Example: the saved environment has Id b for this user and the loaded Ids are a and
            // c. The lookup gives -1, SavedEnvironmentUnrecognized becomes true, and a waiting
            // dialog moves to EnvironmentsSelection.
            if (this.SavedEnvironmentUnrecognized && this.HaveSavedEnvironmentForUser(username))
            {
                Warn("Previosly used environment " + (_savedEnvironment?.ToString() ?? "null") + " is no longer available.");
                if (this.Stage == LoginStage.AwaitingEnvironments)
                {
                    this.GoToStage(LoginStage.EnvironmentsSelection);
                }
                return;
            }

            if (this.Stage == LoginStage.AwaitingEnvironments)
            {
                if (this.SaveCredentials == PasswordSaveMethod.AutoLogin)
                {
                    this.CloseWithResult(true);
                    return;
                }
                if (this.SelectedEnvironmentInfo != null)
                {
                    this.CloseWithResult(true);
                    return;
                }
                this.GoToStage(LoginStage.EnvironmentsSelection);
            }
        }

        /// <summary>
        /// Rebuilds _environments as the default entry, then the loaded entries, then the saved
        /// entry if it is missing, keeping the previous selection by Id. Example: previous Id c,
        /// saved Id b, loaded a, b and c. The default is at 0, a at 1, b at 2 marked as saved, and
        /// c at 3, which matches and stays selected.
        /// </summary>
        private void RecreateEnvironmentSelection(string username, ServerEnvironment[] environments)
        {
            int? selectedIndex = null;
            string selectedId = this.SelectedEnvironmentInfo?.Id;

            if (this.HaveSavedEnvironmentForUser(username))
            {
                string savedId = _savedEnvironment.Value.Id;
                // Finds the saved environment in the loaded array with a case-insensitive Id
                // comparison; -1 means it is missing.
                int savedIndex = EnumerableExtensions.IndexOf(environments, env => string.Equals(env.Id, savedId, StringComparison.OrdinalIgnoreCase));
                this.SavedEnvironmentUnrecognized = savedIndex < 0;
                this.UnrecognizedEnvironmentAlertText = GetUnrecognizedEnvironmentAlertText(this.SavedEnvironmentUnrecognized, _savedEnvironment.Value);

                // All list edits happen inside the suppress section, which ends before
                // SelectedEnvironmentIndex is set below.
                using (_environments.SuppressUpdatesSection())
                {
                    _environments.Clear();
                    // The default entry's Id is compared ordinally and case-sensitively, unlike
                    // the loaded Ids, which ignore case.
                    if (string.Equals(selectedId, __defaultEnvironmentInfo.Id))
                    {
                        selectedIndex = 0;
                    }
                    _environments.Add(__defaultEnvironmentInfo);

                    int? savedEnvironmentIndex = null;
                    for (int i = 0; i < environments.Length; i++)
                    {
                        var environment = environments[i];
                        // The first loaded entry whose Id matches wins, and later duplicates are
                        // not considered.
                        if (!selectedIndex.HasValue && string.Equals(selectedId, environment.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedIndex = _environments.Count;
                        }
                        bool isSaved = i == savedIndex;
                        if (isSaved)
                        {
                            savedEnvironmentIndex = _environments.Count;
                        }
                        _environments.Add(new LoginDialogEnvironmentInfo(environment, false, isSaved, isSaved));
                    }

                    // A saved environment missing from the loaded set is still appended, but with
                    // its last flag false, unlike the loaded match.
                    // OnSelectedEnvironmentIndexChanged then disables Confirm when it is selected.
                    if (!savedEnvironmentIndex.HasValue)
                    {
                        if (string.Equals(selectedId, _savedEnvironment.Value.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedIndex = _environments.Count;
                        }
                        _environments.Add(new LoginDialogEnvironmentInfo(_savedEnvironment.Value, false, true, false));
                    }

                    // With no earlier selection it falls back to the saved entry. If that is also
                    // null, the index becomes 0 below.
                    if (!selectedIndex.HasValue)
                    {
                        selectedIndex = savedEnvironmentIndex;
                    }
                }
            }
            else
            {
                // No saved environment applies to this user, so any previous alert is cleared.
                this.SavedEnvironmentUnrecognized = false;
                this.UnrecognizedEnvironmentAlertText = null;

                using (_environments.SuppressUpdatesSection())
                {
                    _environments.Clear();
                    if (string.Equals(selectedId, __defaultEnvironmentInfo.Id))
                    {
                        selectedIndex = 0;
                    }
                    _environments.Add(__defaultEnvironmentInfo);

                    for (int i = 0; i < environments.Length; i++)
                    {
                        var environment = environments[i];
                        if (!selectedIndex.HasValue && string.Equals(selectedId, environment.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedIndex = _environments.Count;
                        }
                        _environments.Add(new LoginDialogEnvironmentInfo(environment, false, false, false));
                    }
                }
            }

            // A null index becomes 0, the default entry. Min with Count-1 keeps the index in
            // range; since the default entry is always present here, Count is at least 1.
            this.SelectedEnvironmentIndex = Math.Min(selectedIndex.GetValueOrDefault(), _environments.Count - 1);
            // Selection is offered only when there is a real choice beyond the default entry.
            this.EnvironmentSelectionEnabled = _environments.Count > 1;
            this.IsEnvironmentSelectionVisible = _environments.Count > 1;
        }

        /// <summary>
        /// Usernames are compared ignoring case, so a saved user Ann matches ann. A null username
        /// matches only a null saved user.
        /// </summary>
        private bool HaveSavedEnvironmentForUser(string username)
        {
            return _savedEnvironment.HasValue && string.Equals(username, _savedEnvironmentUser, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs when credentials change and after load errors. It shows the default entry and, for
        /// the matching user, the saved environment until a fresh list arrives. When credentials
        /// are invalid, the list is emptied and the index is set to -1.
        /// </summary>
        private void ResetEnvironmentSelection()
        {
            if (!SecureCredentials.AreCredentialsValid(this.Credentials))
            {
                this.SelectedEnvironmentIndex = -1;
                this.EnvironmentSelectionEnabled = this.IsEnvironmentSelectionVisible = false;
                _environments.Clear();
                return;
            }

            int? selectedIndex = null;
            int? savedIndex = null;
            string selectedId = this.SelectedEnvironmentInfo?.Id;

            using (_environments.SuppressUpdatesSection())
            {
                _environments.Clear();
                if (string.Equals(selectedId, __defaultEnvironmentInfo.Id))
                {
                    selectedIndex = 0;
                }
                _environments.Add(__defaultEnvironmentInfo);

                if (this.HaveSavedEnvironmentForUser(this.Username))
                {
                    savedIndex = _environments.Count;
                    _environments.Add(new LoginDialogEnvironmentInfo(_savedEnvironment.Value, false, true, true));
                }
            }

            // Keeps the default entry if it was selected, otherwise selects the saved entry at 1,
            // otherwise 0. Example: a saved entry exists and the old selection was not the
            // default, so the index becomes 1.
            this.SelectedEnvironmentIndex = selectedIndex ?? savedIndex.GetValueOrDefault();
            bool hasChoice = _environments.Count > 1;
            this.IsEnvironmentSelectionVisible = hasChoice;
            this.EnvironmentSelectionEnabled = hasChoice;
        }

        /// <summary>
        /// Each call returns a SecureString that the caller disposes, as the using blocks here do.
        /// </summary>
        private SecureString GetPassword() => this._passwordStore.GetPassword();

        /// <summary>
        /// The fetched password is disposed once OnCredentialsChanged returns, which is why that
        /// method keeps its own copy.
        /// </summary>
        private void OnPasswordChanged(PasswordBoxHelper sender)
        {
            using (var password = sender.GetPassword())
            {
                this.OnCredentialsChanged(this.Username, password);
            }
        }

        /// <summary>
        /// Central change handler, active only in Bootstrap mode. When the username or password
        /// differs, or forced is set, it resets the list and starts a loader request if both are
        /// non-empty. The request starts at once if startImmediately says so, otherwise only when
        /// already waiting. PropertyChanged fires only for real changes, not for forced repeats.
        /// </summary>
        private void OnCredentialsChanged(string username, SecureString password, bool forced = false, bool? startImmediately = null)
        {
            if (this.ServerSetProvider != ServerSetProvider.Bootstrap)
            {
                return;
            }

            // A read-only copy is kept because callers dispose their password after this call. The
            // PreviousPassword setter disposes the copy it replaces.
            var isNewPassword = !SecureStringHelpers.Equals(this.PreviousPassword, password);
            if (isNewPassword)
            {
                this.PreviousPassword = SecureStringHelpers.GetReadOnlyCopy(password);
            }
            // Ordinal comparison means a change from Ann to ann counts as a new username and
            // restarts loading.
            var isNewUsername = !StringComparer.Ordinal.Equals(_previousUsername, username);
            if (isNewUsername)
            {
                _previousUsername = username;
            }

            if (forced || isNewUsername || isNewPassword)
            {
                this.ResetEnvironmentSelection();

                // A null password compares as not greater than 0, so no request starts without
                // both parts.
                if (!string.IsNullOrEmpty(username) && password?.Length > 0)
                {
                    this._bootstrapLoader.InitiateRequest(SecureCredentials.TryMake(username, password), startImmediately ?? Stage == LoginStage.AwaitingEnvironments);
                }
            }

            if (isNewUsername || isNewPassword)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoginDialog.Credentials)));
            }
        }
        
        private void OnConfirmCredentialsClick(object sender, RoutedEventArgs e)
        {
            Info("LOGIN clicked");
            this.ConfirmCredentials();
        }

        /// <summary>
        /// async void. It clears the error and checks for single sign-on as the focus handler does.
        /// Then, in bootstrap mode with selection, it acts on the loader status; in other modes it
        /// closes with true.
        /// </summary>
        private async void ConfirmCredentials()
        {
            this.ErrorMessage = null;
            var data = await BootstrapLoader.GetUserPublicParams(this.Username, this.UserAgent, AppConfig.PublicParamsUrl);
            UserParameterSet = ServerParameterSet.From(data);
            if (!string.IsNullOrEmpty(UserParameterSet.OidcAuthority))
            {
                this.UseSSO = true;
                this.CloseWithResult(true);
            }
            if (this.ServerSetProvider == ServerSetProvider.Bootstrap && _supressEnvironmentSelection == false)
            {
                var envStatus = this.EnvironmentsStatus;
                switch (envStatus)
                {
                    // No status yet: the request is forced even when the credentials are
                    // unchanged, so a first click always loads.
                    case null:
                        OnCredentialsChanged(this.Username, this.GetPassword(), forced: true, startImmediately: true);
                        // The status is not known yet. OnCredentialsChanged() will already kick off BootstrapLoader,
                        // but because the very fast web response it is likely that we might get the response
                        // before the first call to ShowDialog() finishes and we haven't done it yet (Note that before calling
                        // ShowDialog() DataContext will be null and the binding updates applied to that property will be lost)
                        // therefore the controls which will eventually be bound to Environments property wouldn't be initialized.
                        // For that reason we immediatelly navigate to the "await environments" stage.
                        if (this.EnvironmentsStatus != SynchronizationStatus.Error)
                        {
                            this.GoToStage(LoginStage.AwaitingEnvironments);
                        }
                        break;
                    // A request is already running, so the dialog only waits;
                    // OnNewEnvironmentsLoaded will decide the outcome.
                    case SynchronizationStatus.Synchronizing:
                        this.GoToStage(LoginStage.AwaitingEnvironments);
                        break;
                    // Already loaded: a selected entry that reports IsMissing sends the user to
                    // selection, and anything else closes with true.
                    case SynchronizationStatus.Syncrhonized:
                        if (this.SelectedEnvironmentInfo?.IsMissing ?? false)
                        {
                            this.GoToStage(LoginStage.EnvironmentsSelection);
                        }
                        else
                        {
                            this.CloseWithResult(true);
                        }
                        break;
                    // Shows the loader's message. On connectivity problems the same credentials
                    // are resent with forced set. startImmediately is left null, and from the
                    // credentials stage that means not started immediately.
                    case SynchronizationStatus.Error:
                        this.ErrorMessage = this._bootstrapLoader.ErrorMessage;
                        if (this._bootstrapLoader.RequestOutcome == WebRequestOutcome.ConnectivityIssues)
                        {
                            this.OnCredentialsChanged(this.Username, this.GetPassword(), forced: true);
                        }
                        this.GoToStage(LoginStage.EnteringCredentials);
                        break;
                }
            }
            else
            {
                this.CloseWithResult(true);
            }
        }

        private void OnCancelWaitingClick(object sender, RoutedEventArgs e)
        {
            this.CancelLoading();
        }

        private void OnBackToEnteringCredentialsClick(object sender, RoutedEventArgs e)
        {
            Info("BACK clicked.");
            this.BackFromEnvironmentSelection();
        }

        /// <summary>
        /// The loader is absent outside bootstrap mode, so the call is null-conditional. The stage
        /// returns to credentials either way.
        /// </summary>
        private void CancelLoading()
        {
            _bootstrapLoader?.CancelLoading();
            this.GoToStage(LoginStage.EnteringCredentials);
        }

        /// <summary>
        /// Clearing the saved environment means later list rebuilds in this dialog no longer show
        /// or prefer it.
        /// </summary>
        private void BackFromEnvironmentSelection()
        {
            _savedEnvironment = null;
            this.GoToStage(LoginStage.EnteringCredentials);
        }

        private void OnConfirmEnvironmentClicked(object sender, RoutedEventArgs e)
        {
            ConfirmEnvironmentSelection();
        }

        /// <summary>
        /// Refuses while the selected entry reports IsMissing, returning false and leaving the
        /// dialog open. A null selection is allowed and closes with true.
        /// </summary>
        private bool ConfirmEnvironmentSelection()
        {
            if (this.SelectedEnvironmentInfo?.IsMissing ?? false)
            {
                return false;
            }

            this.CloseWithResult(true);
            return true;
        }

        /// <summary>
        /// On a double-click, the data item under the pointer is found through its data context.
        /// The event is handled only when that item is in _environments, so other double-clicks
        /// pass through unchanged.
        /// </summary>
        private void OnEnvironmentsListBoxMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if ((VisualTreeUtils.GetDataContext(e.OriginalSource) is LoginDialogEnvironmentInfo envInfo)
                    && (this._environments.IndexOf(envInfo) is int envIndex && envIndex >= 0))
                {
                    e.Handled = true;    
                    this.SelectedEnvironmentIndex = envIndex;
                    this.ConfirmEnvironmentSelection();
                }
            }
        }

        /// <summary>
        /// In a modal window, setting DialogResult already closes it. Close covers the non-modal
        /// case, where the setter throws InvalidOperationException and only a warning is logged.
        /// </summary>
        private void CloseWithResult(bool result)
        {
            try
            {
                this.DialogResult = result;
                Info("Closing with " + nameof(DialogResult) + " = " + result);
            }
            catch (InvalidOperationException)// Occurrs when the window was shown in non-modal way (with Show() instead of ShowDialog()
            {
                Warn("Unable to set the " + nameof(DialogResult) + ". This is due to dialog being shown with " + nameof(Show) + " method instead of " + nameof(ShowDialog) + ".");
            }
            this.Close();
        }

        /// <summary>
        /// The only stage transition after construction. It detaches the old stage's handlers,
        /// attaches the new ones, then sets Stage, whose callback moves focus. A call for the
        /// current stage returns early, so handlers are never attached twice.
        /// </summary>
        private void GoToStage(LoginStage nextStage)
        {
            var oldStage = this.Stage;
            if (nextStage == oldStage)
            {
                return;
            }

            var (oldPanel, oldConfirmHandler, oldCancelHandler) = GetStagePanelAndButtonHandlers(oldStage);
            var (newPanel, newConfirmHandler, newCancelHandler) = GetStagePanelAndButtonHandlers(nextStage);

            this.DettachButtonHandlers(oldConfirmHandler, oldCancelHandler);
            AttachButtonHandlers(newConfirmHandler, newCancelHandler);

            this.Stage = nextStage;
        }

        /// <summary>
        /// Only non-null handlers are removed, matching what AttachButtonHandlers added for that
        /// stage.
        /// </summary>
        private void DettachButtonHandlers(RoutedEventHandler confirmHandler, RoutedEventHandler backHandler)
        {
            if (confirmHandler != null)
            {
                _confirmButton.Click -= confirmHandler;
            }
            if (backHandler != null)
            {
                _backButton.Click -= backHandler;
            }
        }

        /// <summary>
        /// Each button is visible exactly when its stage has a handler. Example:
        /// AwaitingEnvironments has no confirm handler, so only the back button shows, acting as
        /// cancel.
        /// </summary>
        private void AttachButtonHandlers(RoutedEventHandler confirmHandler, RoutedEventHandler backHandler)
        {
            if (confirmHandler != null)
            {
                _confirmButton.Click += confirmHandler;
                _confirmButton.Visibility = Visibility.Visible;
            }
            else
            {
                _confirmButton.Visibility = Visibility.Collapsed;
            }
            if (backHandler != null)
            {
                _backButton.Click += backHandler;
                _backButton.Visibility = Visibility.Visible;
            }
            else
            {
                _backButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Table of each stage's panel, confirm handler and back handler. An unknown stage value
        /// throws.
        /// </summary>
        private (Panel containerPanel, RoutedEventHandler confirmHandler, RoutedEventHandler backHandler) GetStagePanelAndButtonHandlers(LoginStage stage)
        {
            switch (stage)
            {
                case LoginStage.EnteringCredentials:
                    return (_credentialsInputFormStagePanel, OnConfirmCredentialsClick, null);
                case LoginStage.AwaitingEnvironments:
                    return (_awaitingEnvironmentsStagePanel, null, OnCancelWaitingClick);
                case LoginStage.EnvironmentsSelection:
                    return (_environmentSelectionStagePanel, OnConfirmEnvironmentClicked, OnBackToEnteringCredentialsClick);
                default:
                    throw new Exception("Missing panel for " + stage + " stage");
            }
        }

        /// <summary>
        /// Returns false when there is no text box or a direct write is already in progress. The
        /// counter stops OnPasswordTextBoxTextChanged from writing the text back into the store.
        /// </summary>
        private bool SetPasswordTextBoxDirect(string password)
        {
            if (this.PasswordTextBox == null)
            {
                return false;
            }

            if (_settingPasswordTextBoxDirect != 0)
            {
                return false;
            }

            try
            {
                _settingPasswordTextBoxDirect++;
                this.PasswordTextBox.Text = password;
                return true;
            }
            finally
            {
                _settingPasswordTextBoxDirect--;
            }
        }

        /// <summary>
        /// The counter makes OnUsernameChanged skip starting a request, and try/finally restores it
        /// even if the write throws.
        /// </summary>
        private void SetUsernameDirect(string username)
        {
            try
            {
                _settingUsernameDirect++;
                this.Username = username ?? string.Empty;
            }
            finally
            {
                _settingUsernameDirect--;
            }
        }

        private void SetPasswordDirect(SecureString password)
        {
            this._passwordStore.SetPasswordDirect(password);
        }

        /// <summary>
        /// Only while RevealPassword is true does typed text replace the store's password,
        /// converted to a SecureString. Direct writes are ignored, and a stray sender is
        /// unsubscribed and reported.
        /// </summary>
        private void OnPasswordTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender == PasswordTextBox)
            {
                if (_settingPasswordTextBoxDirect != 0)
                {
                    return;
                }

                if (this.RevealPassword)
                {
                    var text = this.PasswordTextBox.Text;
                    this._passwordStore.SetPassword(text == null ? null : SecureStringHelpers.ToSecureString(text));
                }
            }
            else
            {
                if (sender is TextBox textBox)
                {
                    textBox.TextChanged -= OnPasswordTextBoxTextChanged;
                }
                ErrorWithDebugAssert("Stray sender in Password TextBox's text change handler.");
            }
        }

        /// <summary>
        /// Revealing copies the plain password into the visible box, puts the caret at the end,
        /// selects the text and focuses the box. Hiding clears the visible box through a direct
        /// write, so the store keeps the password, then focuses the masked box.
        /// </summary>
        protected virtual void OnRevealPasswordChanged(bool revealPassword)
        {
            if (revealPassword)
            {
                // Copying the password from masked password box to text box
                if (this.PasswordTextBox != null)
                {
                    this.SetPasswordTextBoxDirect(this._passwordStore.GetUnsecurePassword());
                    this.PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
                    this.PasswordTextBox.SelectAll();
                    FocusDelayed(PasswordTextBox);
                }
            }
            else
            {
                this.SetPasswordTextBoxDirect(string.Empty);

                if (this.PasswordMaskedTextBox != null)
                {
                    PasswordMaskedTextBox.SelectAll();
                    FocusDelayed(PasswordMaskedTextBox);
                }
            }
        }

        /// <summary>
        /// Mirrors AllowUsernameChange onto the text box. OnApplyTemplate applies the same value
        /// when the box first appears.
        /// </summary>
        private void OnAllowUsernameChangePropertyChanged(bool allowUsernameChange)
        {
            if(this.UsernameTextBox != null)
            {
                this.UsernameTextBox.IsEnabled = allowUsernameChange;
            }
        }

        /// <summary>
        /// Only user-driven username edits start a request. Writes made through SetUsernameDirect
        /// are left to their caller.
        /// </summary>
        protected virtual void OnUsernameChanged(string username)
        {
            if (_settingUsernameDirect == 0)
            {
                OnCredentialsChanged(username, GetPassword());
            }
        }
        /// <summary>
        /// Moves focus to the new stage's main input. AwaitingEnvironments has no input and leaves
        /// focus where it is.
        /// </summary>
        private void OnStageChanged(LoginStage oldValue, LoginStage newValue)
        {
            Info("Transitioned from " + oldValue + " to " + newValue + " stage." );
            // Focus the main input of the new stage
            switch (newValue)
            {
                case LoginStage.EnteringCredentials:
                    this.FocusDelayed(UsernameTextBox);
                    break;
                case LoginStage.EnvironmentsSelection:
                    this.FocusDelayed(_environmentsListBox);
                    break;
            }

        }

        /// <summary>
        /// Deferred through BeginInvoke so it runs after the current stage change has been applied.
        /// A selector first tries to focus its selected item; otherwise the element itself gets
        /// focus, and text or password boxes have their content selected.
        /// </summary>
        private void FocusDelayed(UIElement element, bool selectAll = true)
        {
            if (element != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (element is Selector selector
                        && selector.FocusSelectedItem())
                    {
                        return;
                    }

                    element.Focus();

                    if (selectAll)
                    {
                        if (element is TextBox textBox)
                        {
                            textBox.SelectAll();
                        }
                        else if (element is PasswordBox passwordBox)
                        {
                            passwordBox.SelectAll();
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Marking the status as Error makes the next ConfirmCredentials take its error branch.
        /// </summary>
        protected void SetError(string errorMessage)
        {
            this.ErrorMessage = errorMessage;
            this.EnvironmentsStatus = SynchronizationStatus.Error;
        }
        #endregion Internal

        #region OnChanged

        /// <summary>
        /// The static callbacks cast the sender and forward to the instance handlers only when the
        /// value actually changed.
        /// </summary>
        private static void OnRevealPasswordPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            bool newValue = (bool)e.NewValue;
            if (newValue != (bool)e.OldValue)
            {
                ((LoginDialog)obj).OnRevealPasswordChanged(newValue);
            }
        }
        /// <summary>
        /// Ordinal, case-sensitive comparison, so a change from Ann to ann reaches
        /// OnUsernameChanged.
        /// </summary>
        private static void OnUsernameChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            string newValue = (string)e.NewValue;
            if (!string.Equals((string)e.OldValue, newValue))
            {
                ((LoginDialog)obj).OnUsernameChanged(newValue);
            }
        }

        private static void OnAllowUsernameChangePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            bool newValue = (bool)e.NewValue;
            if (newValue != (bool)e.OldValue)
            {
                ((LoginDialog)obj).OnAllowUsernameChangePropertyChanged(newValue);
            }
        }

        private static void SelectedEnvironmentIndexChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var oldValue = (int)e.OldValue;
            var newValue = (int)e.NewValue;
            if (oldValue != newValue)
            {
                ((LoginDialog)d).OnSelectedEnvironmentIndexChanged(oldValue, newValue);
            }
        }

        /// <summary>
        /// Does nothing until the confirm button exists. With more than the default entry and a
        /// valid index, Confirm is disabled for a saved entry that is not matched. Example: a
        /// missing saved environment appended by the rebuild disables it, while index -1 or a
        /// single entry leaves it enabled.
        /// </summary>
        private void OnSelectedEnvironmentIndexChanged(int oldValue, int newValue)
        {
            if (this._confirmButton == null)
            {
                return;
            }
            // A null selection is allowed; only the saved-but-unmatched combination blocks
            // confirmation.
            bool CanConfirmEnvironmentSelection(LoginDialogEnvironmentInfo selectedEnvironment)
            {
                if (selectedEnvironment == null)
                {
                    return true;
                }
                if (selectedEnvironment.IsSaved && !selectedEnvironment.IsMatched)
                {
                    return false;
                }
                return true;
            }
            if (this._environments.Count > 1 && this._environments.IsValidIndex(newValue))
            {
                this._confirmButton.IsEnabled = CanConfirmEnvironmentSelection(this._environments[newValue]);
            }
            else
            {
                this._confirmButton.IsEnabled = true;
            }
        }

        private static void OnStagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var prevValue = (LoginStage)e.OldValue;
            var nextValue = (LoginStage)e.NewValue;
            if (nextValue != prevValue)
            {
                ((LoginDialog)d).OnStageChanged(prevValue, nextValue);
            }
        }

        #endregion        

        #region Private/Internal/Protected
        //// These included properties must be initzialized after Username is initialized on load
        void InitPasswordControls()
        {
            // Fills the revealed text box from the store. Its text is selected only when the
            // direct write succeeded, and the masked box is selected if present.
            if (RevealPassword && SetPasswordTextBoxDirect(this._passwordStore.GetUnsecurePassword()))
            {
                PasswordTextBox.SelectAll();
            }
            PasswordMaskedTextBox?.SelectAll();
        }

        /// <summary>
        /// Copies the parameters into a new array, then builds a bootstrap set when an environment
        /// is selected or parameters exist. Example: with the default entry selected and no loaded
        /// parameters, it returns ServerSet.Empty.
        /// </summary>
        private ServerSet GetBootstrapServerSet()
        {
            var selectedEnvironment = SelectedEnvironment;
            var bootstrapParams = BootstrapParams.Select(bp => new KeyValuePair<string, string>(bp.Key, bp.Value)).ToArray();
            if (selectedEnvironment != null || bootstrapParams.IsNonEmpty())
            {
                return new ServerSet(ServerSetSource.Bootstrap, ServerSetHelpers.GetBootstrapParamsWithSelectedEnvironment(bootstrapParams, selectedEnvironment));
            }
            return ServerSet.Empty;
        }

        #region SetCredentialsSelector
        /// <summary>
        /// Items are added in a fixed order: index 0 does not save, 1 saves, and 2, auto login,
        /// exists only when allowed. CredentialsConverter maps SelectedIndex to SaveCredentials and
        /// back.
        /// </summary>
        private void SetCredentialsSelector(Selector value)
        {
            if (value != _credentialsSelector)
            {
                if (_credentialsSelector != null)
                {
                    BindingOperations.ClearBinding(_credentialsSelector, Selector.SelectedIndexProperty);
                    _credentialsSelector.Items.Clear();
                }

                _credentialsSelector = value;

                if (_credentialsSelector != null)
                {
                    _credentialsSelector.Items.Add(new ComboBoxItem { Content = "Don't save password" });
                    _credentialsSelector.Items.Add(new ComboBoxItem { Content = "Save password" });
                    if (this._allowAutoLoginOption)
                    {
                        _credentialsSelector.Items.Add(new ComboBoxItem { Content = "Automatically log me in" });
                    }
                    _credentialsSelector.SetBinding(Selector.SelectedIndexProperty, new Binding(LoginDialog.SaveCredentialsProperty.Name)
                    {
                        Source = this,
                        Converter = CredentialsConverter.Default,
                    });
                }
            }
        }
        #endregion SetCredentialsSelector

        #region UsernameTextBox
        /// <summary>
        /// Assigned from the template in OnApplyTemplate; null when the template has no such part.
        /// </summary>
        TextBox UsernameTextBox { get; set; }        
        #endregion UsernameTextBox

        #region PasswordTextBox
        /// <summary>
        /// Changing the box moves the TextChanged subscription, so only the current template's box
        /// feeds the store.
        /// </summary>
        TextBox PasswordTextBox
        {
            get => _passwordTextBox;
            set
            {
                if (value != _passwordTextBox)
                {
                    if (_passwordTextBox != null)
                    {
                        _passwordTextBox.TextChanged -= OnPasswordTextBoxTextChanged;
                    }
                    _passwordTextBox = value;
                    if (_passwordTextBox != null)
                    {
                        _passwordTextBox.TextChanged += OnPasswordTextBoxTextChanged;
                    }
                }
            }
        }
        /// <summary>
        /// Replacing the copy disposes the old one. Assigning the same reference again does not
        /// dispose it.
        /// </summary>
        private System.Security.SecureString PreviousPassword
        {
            get => this._previousPassword;
            set
            {
                if (!System.Object.ReferenceEquals(this._previousPassword, value))
                {
                    this._previousPassword?.Dispose();
                    this._previousPassword = value;
                }
            }
        }
        #endregion PasswordTextBox

        #region PasswordMaskedTextBox
        /// <summary>
        /// The masked box is held by the password helper, which raises PasswordChanged for it.
        /// </summary>
        PasswordBox PasswordMaskedTextBox
        {
            get => this._passwordStore.PasswordBox;
            set => this._passwordStore.PasswordBox = value;
        }

        #endregion PasswordMaskedTextBox

        #endregion Private/Internal/Protected

        #region INotifyPropertyChanged

        /// <summary>
        /// Raised here only for Credentials, and only when the username or password really changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged


        #region IDisposable

        /// <summary>
        /// Unsubscribes from the loader before disposing it, so no status change reaches the dialog
        /// during loader disposal. The password store and the kept password copy are also disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_bootstrapLoader != null)
                {
                    NotifyPropertyChangedHelpers.RemovePropertyChangedHandler(_bootstrapLoader, OnBootstrapLoaderPropertyChanged);
                    _bootstrapLoader.Dispose();
                }
                _passwordStore.Dispose();
                PreviousPassword?.Dispose();
            }
        }

        /// <summary>
        /// Public entry point of the dispose pattern. It runs the managed cleanup above.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable

        /// <summary>
        /// Returns the alert text only when the saved environment was not found, otherwise null.
        /// The in modifier passes the ServerEnvironment struct by read-only reference.
        /// </summary>
        internal static string GetUnrecognizedEnvironmentAlertText(bool envUncrecognized, in ServerEnvironment savedEnvironment)
        {
            if (envUncrecognized)
            {
                return "Previously used environment '" + savedEnvironment.Name + "' is no longer available.";
            }
            return null;
        }
    }
}
