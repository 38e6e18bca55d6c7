using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Windows.Native;
using Control = System.Windows.Controls.Control;
using DependencyObject = System.Windows.DependencyObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;
using PropertyMetadata = System.Windows.PropertyMetadata;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace Ellevo.Windows.Controls.Data
{
#if SHOW_REVISION_HISTORY_HANDLER_COPY // the delegate builds from Ellevo.Windows.Controls.Data.ErrorResolution.cs
    public delegate void ShowRevisionHistoryRequestedHandler(object sender, ShowRevisionHistoryRequestedEventArgs args);
#endif

    public class MarketScriptStudio : WindowEx
    {
        private TabbedFormulaEditor _tabbedEditor;
        private Hyperlink _helpHyperlink;
        private Panel _captionPanel;
        private Border _headerBorder;
        private Button _closeButton;
        private Button _windowStateButton;
        private Button _collapseButton;

        public readonly RoutedEvent ShowRevisionHistoryRequestedEvent =
           SymbolBrowser.ShowRevisionHistoryRequestedEvent.AddOwner(typeof(MarketScriptStudio));

        public MarketScriptStudio(MarketConnection connection)
        {
            var facet = connection.AsFacetSafe<UserDefinedSymbolsFacet>();
            this.SetUdfFacet(facet);
        }

        private UserDefinedSymbolsFacet Facet => this.GetUdfFacet();

        // Subscribes loaded tab editor to the studio events
        private TabbedFormulaEditor TabbedEditor
        {
            set
            {
                if (!ReferenceEquals(_tabbedEditor, value))
                {
                    if (_tabbedEditor != null)
                    {
                        _tabbedEditor.ShowRevisionHistoryRequested -= OnShowRevisionHistoryRequested;
                    }
                    _tabbedEditor = value;
                    if (_tabbedEditor != null)
                    {
                        _tabbedEditor.ShowRevisionHistoryRequested += OnShowRevisionHistoryRequested;
                    }
                }
            }
        }

        public event ShowRevisionHistoryRequestedHandler ShowRevisionHistoryRequested;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            TabbedEditor = GetTemplateChild("PART_TabbedEditor") as TabbedFormulaEditor;

            if (_helpHyperlink != null)
            {
                _helpHyperlink.RequestNavigate -= OnHelpRequested;
            }
            _helpHyperlink = GetTemplateChild("PART_HelpHyperlink") as Hyperlink;
            if (_helpHyperlink != null)
            {
                _helpHyperlink.RequestNavigate += OnHelpRequested;
            }

            if (_closeButton != null)
            {
                _closeButton.Click -= OnCloseClick;
            }
            _closeButton = GetTemplateChild("PART_CloseButton") as Button;
            if (_closeButton != null)
            {
                _closeButton.Click += OnCloseClick;
            }

            if (_windowStateButton != null)
            {
                _windowStateButton.Click -= OnChangeWindowStateClick;
            }
            _windowStateButton = GetTemplateChild("PART_WindowStateButton") as Button;
            if (_windowStateButton != null)
            {
                _windowStateButton.Click += OnChangeWindowStateClick;
            }

            if (_collapseButton != null)
            {
                _collapseButton.Click -= OnMinimizeClick;
            }
            _collapseButton = GetTemplateChild("PART_CollapseButton") as Button;
            if (_collapseButton != null)
            {
                _collapseButton.Click += OnMinimizeClick;
            }

            _captionPanel = GetTemplateChild("PART_CaptionPanel") as Panel;

            if (_headerBorder != null)
            {
                RemoveNCHitTestHandler(_headerBorder, NCHitTestCaption);
            }
            _headerBorder = GetTemplateChild("PART_HeaderBorder") as Border;
            if (_headerBorder != null)
            {
                AddNCHitTestHandler(_headerBorder, NCHitTestCaption);
            }
        }

        public static readonly RoutedEvent FormulaSendToRequestedEvent = EventManager.RegisterRoutedEvent("FormulaSendToRequested", RoutingStrategy.Bubble, typeof(FormulaSendToRequestedEventHandler), typeof(MarketScriptStudio));

        public event FormulaSendToRequestedEventHandler FormulaSendToRequested
        {
            add
            {
                AddHandler(FormulaSendToRequestedEvent, value);
            }
            remove
            {
                RemoveHandler(FormulaSendToRequestedEvent, value);
            }
        }

        static MarketScriptStudio()
        {
            EventManager.RegisterClassHandler(typeof(MarketScriptStudio), FormulaEditor.SendToRequestedEvent, new SendToRequestedEventHandler(OnSendToRequested));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MarketScriptStudio), new FrameworkPropertyMetadata(typeof(MarketScriptStudio)));
            WidthProperty.OverrideMetadata(typeof(MarketScriptStudio), new FrameworkPropertyMetadata(1200.0d));
            HeightProperty.OverrideMetadata(typeof(MarketScriptStudio), new FrameworkPropertyMetadata(700.0d));
        }

        protected override void OnLoaded(bool firstLoad)
        {
            if (firstLoad)
            {
                LoadWindowRectFromConfig();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                Process.Start(new ProcessStartInfo(_helpHyperlink.NavigateUri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
        }

        private void LoadWindowRectFromConfig()
        {
            MarketScriptStudioConfiguration config = null;
            lock (__lockObj)
            {
                config = __studioConfig;
            }

            if (config != null)
            {
                var serializedRect = PixelConverter.SerializedToPhysical(config.Rect);
                if (!serializedRect.IsEmpty)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    serializedRect = MultiMonitorHelpers.GetWorkAreaAdjustedPositionInPhysicalUnits(serializedRect);
                    this.SetBoundsInPhysicalUnits(serializedRect);
                }
                if (config.FormulaTabs != null)
                {
                    _tabbedEditor.LoadFormulaConfig(config.FormulaTabs);
                }

                MultiMonitorHelpers.SetWindowState(this, config.State);
            }
        }

        private void NCHitTestCaptionIcon(object sender, HitTestEventArgs e)
        {
            if (!e.Handled)
            {
                e.HitTestResult = HitTestValue.SysMenu;
                e.Handled = true;
            }
        }

        private void NCHitTestCaption(object sender, HitTestEventArgs e)
        {
            if (!e.Handled)
            {
                e.HitTestResult = HitTestValue.Caption;
                e.Handled = true;
            }
        }

        protected override void OnNCHitTest(HitTestEventArgs e)
        {
            if (!e.Handled)
            {
                e.HitTestResult = HitTestValue.Client;
                e.Handled = true;
            }
        }


        /// Routes ShowRevisionHistoryRequested event (raised by tabbed editor) to its subscribers
        private void OnShowRevisionHistoryRequested(object sender, ShowRevisionHistoryRequestedEventArgs args)
        {
            ShowRevisionHistoryRequested?.Invoke(this, new ShowRevisionHistoryRequestedEventArgs(this, args.Symbol));


        }

        private static void OnSendToRequested(object sender, SendToRequestedEventArgs e)
        {
            if (e.OriginalSource is FormulaEditor formulaEditor && !e.Handled)
            {
                var formulaTradingWindow = Window.GetWindow(formulaEditor) as MarketScriptStudio;
                if (formulaTradingWindow != null)
                {
                    string formulaDefinition = e.FormulaDefinition;
                    if (!string.IsNullOrWhiteSpace(formulaDefinition))
                    {
                        var sendToRequestedEventArgs = new FormulaSendToRequestedEventArgs(formulaTradingWindow, formulaDefinition);
                        sendToRequestedEventArgs.RoutedEvent = FormulaSendToRequestedEvent;

                        if (formulaTradingWindow.Owner != null)
                        {
                            formulaTradingWindow.Owner.RaiseEvent(sendToRequestedEventArgs);
                        }
                        else
                        {
                            formulaTradingWindow.RaiseEvent(sendToRequestedEventArgs);
                        }
                        e.Handled = sendToRequestedEventArgs.Handled;
                    }
                }
            }
        }

        private void OnHelpRequested(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnChangeWindowStateClick(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BringToTop()
        {
            NativeHelpers.BringWindowToTop(this, true);
            Activate();
        }

        /// <summary>
        /// Opens existing formulas or templates for a new one. If null - will open a tab with template for a new formula
        /// </summary>
        /// <param name="leaf"></param>
        internal void OpenFormulaInternal(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            _tabbedEditor.OpenFormula(leaf);
        }

        /// <summary>
        /// Creates a new tab with formula imported from formulaDefinition string + its description
        /// </summary>
        /// <param name="formulaDefinition"></param>
        /// <param name="description"></param>
        internal void CreateNewFormulaInternal(string formulaDefinition, string description = null)
        {
            if (formulaDefinition == null) throw new ArgumentNullException(nameof(formulaDefinition));
            _tabbedEditor.CreateFormula(formulaDefinition, description);
        }

        internal MarketScriptStudioConfiguration GetWindowConfig()
        {
            Rect rect = PixelConverter.PhysicalToSerialized(GetNormalStateBoundsInPhysicalUnits());
            var tabsConfig = _tabbedEditor?.GetFormulaConfig().ToList();
            return new MarketScriptStudioConfiguration(rect, tabsConfig, this.WindowState);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_forcedClose)
            {
                e.Cancel = false;
                return;
            }
            _tabbedEditor?.OnWindowClosing(this, e); // If the user cancels closing of data tabs, we can't close window

            // Save window rect and visibility state
            if (!e.Cancel)
            {
                StudioConfig = GetWindowConfig();
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            FormulaTabData.ResetTabCounter();
            lock (__lockObj)
            {
                __instance = null;
            }
        }

        // CONFIG SAVING & SINGLETON

        private bool _forcedClose;
        private static readonly object __lockObj = new object();
        private static MarketScriptStudioConfiguration __studioConfig;
        private static MarketScriptStudio __instance;
        private static Func<MarketScriptStudio> __windowFactory;

        public static MarketScriptStudioConfiguration StudioConfig
        {
            get
            {
                lock (__lockObj)
                {
                    if (__instance != null && __instance.IsLoaded)
                    {
                        __studioConfig = __instance.GetWindowConfig();
                    }
                    return __studioConfig;
                }
            }
            set
            {
                lock (__lockObj)
                {
                    __studioConfig = value;
                }
            }
        }

        /// Forcefully close the window regardless of the state of its tabs
        private void ForcedClose()
        {
            _forcedClose = true;
            Close();
        }

        public static void SetWindowFactory(Func<MarketScriptStudio> windowFactory)
        {
            if (windowFactory == null) throw new ArgumentNullException(nameof(windowFactory));
            lock (__lockObj)
            {
                if (__windowFactory == null)
                {
                    __windowFactory = windowFactory;
                }
                else
                {
                    if (!ReferenceEquals(__windowFactory, windowFactory))
                    {
                        __windowFactory = windowFactory;
                        // Close existing instance asynchronously
                        if (__instance != null)
                        {
                            __instance.Dispatcher.BeginInvoke(new Action(__instance.ForcedClose));
                            __instance = null;
                        }
                    }
                }
            }
        }

        // INTERNAL METHODS: force show and focus existing window or create a new one

        private static MarketScriptStudio GetInstance()
        {
            MarketScriptStudio instance;
            lock (__lockObj)
            {
                if (__instance == null)
                {
                    var factory = __windowFactory;
                    if (factory == null)
                    {
                        throw new FormulaEditorWindowException("Unable to create MarketScriptStudio singleton instance: factory method not found");
                    }
                    __instance = factory();
                }
                instance = __instance;
            }
            return instance;
        }

        private void ShowOrActivate()
        {
            if (IsVisible)
            {
                BringToTop();
            }
            else
            {
                Show();
                Dispatcher.BeginInvoke(new Action(BringToTop));
            }
        }

        public static void ShowStudio(bool createNewFormula = false)
        {
            var studio = GetInstance();
            studio.Dispatcher.BeginInvoke(new Action(() =>
            {
                studio.ShowOrActivate();
                if (createNewFormula)
                {
                    studio.OpenFormulaInternal(null);
                }
            }));
        }

        public static void OpenFormula(UserDefinedFormulaSymbolTreeLeaf formula)
        {
            var studio = GetInstance();
            studio.Dispatcher.BeginInvoke(new Action(() =>
            {
                studio.ShowOrActivate();
                studio.OpenFormulaInternal(formula);
            }));
        }

        public static void CreateNewFormula(string formulaDefinition, string description = null)
        {
            if (formulaDefinition == null) throw new ArgumentNullException(nameof(formulaDefinition));

            var studio = GetInstance();
            studio.Dispatcher.BeginInvoke(new Action(() =>
            {
                studio.ShowOrActivate();
                studio.CreateNewFormulaInternal(formulaDefinition, description);
            }));
        }
    }

    public class FormulaSendToRequestedEventArgs : RoutedEventArgs
    {
        public FormulaSendToRequestedEventArgs(object source, string formulaDefinition)
            : base(null, source)
        {
            FormulaDefinition = formulaDefinition;
        }

        public string FormulaDefinition { get; }
    }
}
