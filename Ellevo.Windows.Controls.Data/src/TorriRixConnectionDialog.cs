/*
 * A styled WPF window that lets the user pick one of a given list of server sets before
 * connecting. The public constructor validates the list, exposes it as a read-only observable view
 * for binding, and preselects the set named like the last used one, falling back to the first. It
 * also fixes ServerSetProvider to ServersXml, so ServerSet reports the user's selection. The
 * template's confirm button closes the window with a true dialog result, and the remaining
 * dependency properties carry branding, layout and visibility values for the template.
 */
namespace Ellevo.Windows.Controls.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;

using Ellevo.Presentation;

/// <summary>
/// OnApplyTemplate looks this part up by name, so a replacement template needs a ButtonBase with
/// this name for confirmation to work.
/// </summary>
[TemplatePart(Name = ConfirmButtonName, Type = typeof(ButtonBase))]
public class TorriRixConnectionDialog : WindowEx, IDisposable
{
    const string ConfirmButtonName = "SERVER_ConfirmButton";
    const string EnvironmentsSelectionListBoxName = "PART_EnvironmentSelectionListBox";

    public static readonly DependencyProperty ServerNameProperty;
    public static readonly DependencyProperty BackgroundImageProperty;
    public static readonly DependencyProperty CompanyLogoProperty;
    public static readonly DependencyProperty ProductLogoProperty;
    public static readonly DependencyProperty VersionStringProperty;
    public static readonly DependencyProperty CopyrightStringProperty;
    public static readonly DependencyProperty ServerFieldsMarginProperty;
    public static readonly DependencyProperty ServerFieldsAlignmentProperty;
    public static readonly DependencyProperty ProductTitleProperty;
    public static readonly DependencyProperty HeadlineVisibilityProperty;
    public static readonly DependencyProperty LogoVisibilityProperty;
    /// <summary>
    /// The key is private, so only this class can set ServerSetProvider; other code sees only the
    /// read-only ServerSetProviderProperty.
    /// </summary>
    private static readonly DependencyPropertyKey __serverSetProviderPropertyKey;
    public static readonly DependencyProperty ServerSetProviderProperty;

    private ButtonBase? _confirmButton;
    private readonly SuppressableObservableCollection<ServerSet> _serverSets;

    static TorriRixConnectionDialog() {
        // ServerNameProperty is given the name SelectedServer, which matches its wrapper property
        // rather than the field name. The defaults are null for the server set and strings, a top
        // margin of 50, and centered alignment.
        default(PropertyHelper<TorriRixConnectionDialog>)
            .Register(ref ServerNameProperty, nameof(SelectedServer), (ServerSet?) null)
            .Register<Image>(ref BackgroundImageProperty, nameof(BackgroundImage))
            .Register<ImageSource>(ref CompanyLogoProperty, nameof(CompanyLogo))
            .Register<ImageSource>(ref ProductLogoProperty, nameof(ProductLogo))
            .Register(ref VersionStringProperty, nameof(VersionString), (string?) null)
            .Register(ref CopyrightStringProperty, nameof(CopyrightString), (string?) null)
            .Register(ref ProductTitleProperty, nameof(ProductTitle), (string?) null)
            .Register(ref ServerFieldsMarginProperty, nameof(ServerFieldsMargin), new Thickness(0, 50, 0, 0))
            .Register(ref ServerFieldsAlignmentProperty, nameof(ServerFieldsAlignment), HorizontalAlignment.Center)
            .Register<Visibility>(ref LogoVisibilityProperty, nameof(LogoVisibility))
            .Register<Visibility>(ref HeadlineVisibilityProperty, nameof(HeadlineVisibility))
            .RegisterReadOnly<ServerSetProvider>(ref __serverSetProviderPropertyKey, ref ServerSetProviderProperty, nameof(ServerSetProvider));

        // Gives this type a default size of 598 by 323. DefaultStyleKey makes WPF apply the
        // implicit style keyed by this type, which supplies the template and its named parts.
        WidthProperty.OverrideMetadata(typeof(TorriRixConnectionDialog), new FrameworkPropertyMetadata(598.0d));
        HeightProperty.OverrideMetadata(typeof(TorriRixConnectionDialog), new FrameworkPropertyMetadata(323.0d));
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TorriRixConnectionDialog), new FrameworkPropertyMetadata(typeof(TorriRixConnectionDialog)));
    }

    // the following methods provide logging in the category specific to this class to keep the logging consistent
    private const string LogCategory = nameof(LoginDialog);
    #region Logging

    private static void Info(string msg) => TraceExt.TraceInfo(LogCategory, msg);

    private static void Warn(string msg) => TraceExt.TraceWarning(LogCategory, msg);

    private static void Error(string msg) => TraceExt.TraceError(LogCategory, msg);

    private static void ErrorWithDebugAssert(string msg) => TraceExt.TraceErrorWithDebugAssert(LogCategory, msg);

    #endregion

    /// <summary>
    /// Shared by the public constructor. Setting DataContext to the window itself lets template
    /// bindings reach these properties directly.
    /// </summary>
    private TorriRixConnectionDialog(ServerSetProvider provider) {
        ServerSetProvider = provider;
        DataContext = this;
    }

    public TorriRixConnectionDialog(IEnumerable<ServerSet> serverSets, string? lastUsedName)
        : this(ServerSetProvider.ServersXml) {
        // Validation runs before any field is set, so invalid input makes the constructor throw
        // and no dialog is created.
        if (serverSets is null) {
            Error("serverSets cannot be null.");
            throw new ArgumentNullException(nameof(serverSets));
        }

        if (serverSets.IsEmpty()) {
            Error("serverSets cannot be empty.");
            throw new ArgumentException(nameof(serverSets));
        }

        Info($"Initialized with predefined server sets. Name of the last used set={lastUsedName}");

        // Servers wraps _serverSets read-only, so bindings see changes made to _serverSets while
        // callers cannot add or remove sets.
        _serverSets = new(serverSets);
        Servers = new(_serverSets);

        // Names are compared with ==, so the match is case-sensitive. A null or unknown
        // lastUsedName falls back to the first set, which exists because empty input was rejected.
        // For example, sets [Prod, Test] with "Test" selects Test, and with "test" selects Prod.
        SelectedServer = _serverSets.FirstOrDefault(set => set.Name == lastUsedName)
                         ?? _serverSets.First();
    }

    public ReadOnlyObservableCollection<ServerSet> Servers { get; private set; }

    public ServerSet? SelectedServer {
        get => GetValue(ServerNameProperty) as ServerSet;
        set => SetValue(ServerNameProperty, value);
    }

    public Image? BackgroundImage {
        get => (Image?) GetValue(BackgroundImageProperty);
        set => SetValue(BackgroundImageProperty, value);
    }

    public ImageSource? CompanyLogo {
        get => (ImageSource?) GetValue(CompanyLogoProperty);
        set => SetValue(CompanyLogoProperty, value);
    }

    public ImageSource? ProductLogo {
        get => (ImageSource?) GetValue(ProductLogoProperty);
        set => SetValue(ProductLogoProperty, value);
    }

    public string? VersionString {
        get => GetValue(VersionStringProperty) as string;
        set => SetValue(VersionStringProperty, value);
    }

    public string? CopyrightString {
        get => GetValue(CopyrightStringProperty) as string;
        set => SetValue(CopyrightStringProperty, value);
    }

    public string? ProductTitle {
        get => (string?) GetValue(ProductTitleProperty);
        set => SetValue(ProductTitleProperty, value);
    }

    public Thickness ServerFieldsMargin {
        get => (Thickness) GetValue(ServerFieldsMarginProperty);
        set => SetValue(ServerFieldsMarginProperty, value);
    }

    public HorizontalAlignment ServerFieldsAlignment {
        get => (HorizontalAlignment) GetValue(ServerFieldsAlignmentProperty);
        set => SetValue(ServerFieldsAlignmentProperty, value);
    }

    public ServerSetProvider ServerSetProvider {
        get => (ServerSetProvider) GetValue(ServerSetProviderProperty);
        private set => SetValue(__serverSetProviderPropertyKey, value);
    }

    public override void OnApplyTemplate() {
        // Runs on every template application, each time fetching the button again and attaching
        // OnConfirmClick to it.
        _confirmButton = GetTemplateChild(ConfirmButtonName) as ButtonBase;
        _confirmButton.Click += OnConfirmClick;
    }

    public Visibility LogoVisibility {
        get => (Visibility) GetValue(LogoVisibilityProperty);
        set => SetValue(LogoVisibilityProperty, value.Box());
    }
    public Visibility HeadlineVisibility {
        get => (Visibility) GetValue(HeadlineVisibilityProperty);
        set => SetValue(HeadlineVisibilityProperty, value.Box());
    }

    /// <summary>
    /// None maps to ServerSet.Empty, ServersXml to the user's choice, and any other value to null.
    /// Through the public constructor the provider is always ServersXml, so this yields
    /// SelectedServer.
    /// </summary>
    public ServerSet? ServerSet => ServerSetProvider switch {
        ServerSetProvider.None => ServerSet.Empty,
        ServerSetProvider.ServersXml => SelectedServer,
        _ => null
    };

    private void OnConfirmClick(object sender, RoutedEventArgs e) {
        Info("LOGIN clicked");
        CloseWithResult(true);
    }

    /// <summary>
    /// Setting DialogResult throws InvalidOperationException when the window was opened with Show;
    /// that case is logged as a warning, and the window is still closed.
    /// </summary>
    private void CloseWithResult(bool result) {
        try {
            DialogResult = result;
            Info($"Closing with {nameof(DialogResult)} = {result}");
        }
        catch (InvalidOperationException) {
            Warn($"Unable to set the {nameof(DialogResult)}. This is due to dialog being shown with {nameof(Show)} method instead of {nameof(ShowDialog)}.");
        }
        Close();
    }

    #region IDispose

    /// <summary>
    /// Nothing is released here; the virtual hook lets a derived class free its own resources, and
    /// Dispose suppresses finalization.
    /// </summary>
    protected virtual void Dispose(bool disposing) { }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
