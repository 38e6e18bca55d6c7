/*
 * Extends the WPF Window with Win32 non-client handling. When SuppressNCArea is set, or either
 * resize axis is disabled, it hooks the HwndSource message loop and answers WM_NCCALCSIZE,
 * WM_NCHITTEST, WM_NCPAINT, WM_GETMINMAXINFO and related messages itself, so the client area can
 * cover the frame while the window still sizes, maximizes and shows its system menu. Dependency
 * property change callbacks turn the Disable* and resize flags into native style bits through
 * SetWindowStyle and refresh the system menu through UpdateSystemMenu. Hit tests check the window
 * edge first, then raise a tunneling PreviewNCHitTest and a bubbling NCHitTest routed event on the
 * element under the mouse, then read an attached value, and the outcome is published as
 * CurrentMouseArea. The handle and HwndSource are captured in OnSourceInitialized and dropped when
 * the source is disposed, so most native helpers check for a zero handle first.
 */
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Presentation;
using Ellevo.Windows.Native;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Derived windows change behaviour by overriding the protected Handle...Message methods: each
    /// returns true to mark the message handled, and whatever it writes to result becomes the value
    /// returned to Windows.
    /// </summary>
    public class WindowEx : Window
    {
        #region Members

        /// <summary>
        /// When true, the hook takes over frame size calculation, painting, activation and hit
        /// testing. It is registered with AffectsMeasure, so a change also remeasures the layout.
        /// </summary>
        public static readonly DependencyProperty SuppressNCAreaProperty;

        /// <summary>
        /// This and HideCaptionText share one change callback, which tells them apart by e.Property
        /// and calls UpdateIconAndCaptionVisibility.
        /// </summary>
        public static readonly DependencyProperty HideCaptionIconProperty;

        public static readonly DependencyProperty HideCaptionTextProperty;

        /// <summary>
        /// Each Disable* flag maps to one native style bit (WS_MAXIMIZEBOX, WS_MINIMIZEBOX,
        /// WS_SYSMENU). The bit is cleared while the flag is true and set again when it turns
        /// false.
        /// </summary>
        public static readonly DependencyProperty DisableMaximizeProperty;

        public static readonly DependencyProperty DisableMinimizeProperty;

        public static readonly DependencyProperty DisableSystemMenuProperty;

        /// <summary>
        /// Has no change callback; it is only read in OnMouseLeftButtonDown, where an unhandled
        /// left press starts DragMove.
        /// </summary>
        public static readonly DependencyProperty IsDragAnywhereEnabledProperty;

        /// <summary>
        /// With its horizontal twin, pins one axis of the tracking size in WM_GETMINMAXINFO and is
        /// passed to FilterResizableBorder for hit results. Either flag being true keeps the
        /// message hook attached.
        /// </summary>
        public static readonly DependencyProperty IsVerticalResizeDisabledProperty;

        public static readonly DependencyProperty IsHorizontalResizeDisabledProperty;

        /// <summary>
        /// Read-only properties are written through their private keys. The public
        /// DependencyProperty fields are copied from those keys at the end of the static
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty IsCompositionEnabledProperty;
        private static readonly DependencyPropertyKey IsCompositionEnabledPropertyKey;

        public static readonly DependencyProperty ThemeRenderingStateProperty;
        private static readonly DependencyPropertyKey ThemeRenderingStatePropertyKey;

        /// <summary>
        /// Holds the last non-client hit-test result. It is updated on each hooked WM_NCHITTEST and
        /// on mouse-leave messages.
        /// </summary>
        public static readonly DependencyProperty CurrentMouseAreaProperty;
        private static readonly DependencyPropertyKey CurrentMouseAreaPropertyKey;

        /// <summary>
        /// Raised by HandleThemeChangedMessage with the window itself as the source.
        /// </summary>
        public static readonly RoutedEvent ThemeChangedEvent;

        /// <summary>
        /// DoNCHitTest raises the preview event and then this one on the element under the mouse,
        /// so preview handlers see the point first and bubbling handlers only see it if no preview
        /// handler marked it handled.
        /// </summary>
        public static readonly RoutedEvent NCHitTestEvent;

        public static readonly RoutedEvent PreviewNCHitTestEvent;

        /// <summary>
        /// Set from the template part PART_RootElement in OnApplyTemplate. It stays null when the
        /// template lacks that part, and OnPreviewNCHitTest only consults it when it implements
        /// NonClientHitTestHandler.
        /// </summary>
        private UIElement _rootElement;
        /// <summary>
        /// _hwndSource and _windowHandle are set together in InitializeHwndSource and cleared
        /// together when the source is disposed.
        /// </summary>
        private HwndSource _hwndSource;
        /// <summary>
        /// Guards against adding OnMessage to the HwndSource twice. Only TryAttachMessageHook and
        /// TryDettachMessageHook change it.
        /// </summary>
        private bool _msgHooked;
        /// <summary>
        /// The window state the system menu items were last set for. UpdateSystemMenu skips the
        /// menu rewrite when the state is unchanged and no state was passed in.
        /// </summary>
        private WindowState? _lastMenuState;
        /// <summary>
        /// Retries left for FixBlackGlassWorker. Zero stops the retry loop.
        /// </summary>
        private int _blackGlassFixAttemptCount;
        /// <summary>
        /// True once the DWM frame has been extended into the client area. This keeps SetDropShadow
        /// from extending it twice and lets RemoveDropShadow undo only what was done.
        /// </summary>
        private bool _isDropShadowForced;
        private nint _windowHandle = IntPtr.Zero;
        /// <summary>
        /// Created on first request and then reused for the window's lifetime.
        /// </summary>
        private AutomationPeer _automationPeer;

        /// <summary>
        /// These wrap the inherited ResizeMode, WindowStyle and WindowState properties. The
        /// constructor routes their ValueChanged events to the matching virtual On...Changed
        /// methods.
        /// </summary>
        private readonly ActiveProperty<Window, ResizeMode> _resizeMode;
        private readonly ActiveProperty<Window, WindowStyle> _windowStyle;
        private readonly ActiveProperty<Window, WindowState> _windowState;

        #endregion Members

        #region CLR Constructor

        /// <summary>
        /// Registers all dependency properties and routed events. It also registers class handlers,
        /// so each WindowEx gets Loaded, hit-test and theme events before any instance handler
        /// does.
        /// </summary>
        static WindowEx()
        {
            // Points the default style lookup at WindowEx, so an implicit WindowEx style applies
            // instead of the plain Window style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowEx),
                new FrameworkPropertyMetadata(typeof(WindowEx)));

            // Each Register call returns the helper the next call uses. Each property field is
            // passed by ref so the call can fill it in, which means the fields must not be read
            // before this chain has run.
            PropertyHelper<WindowEx> helper = default(PropertyHelper<WindowEx>);
            helper = helper.Register<bool>(ref SuppressNCAreaProperty, nameof(SuppressNCArea), false,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnSuppressNCAreaPropertyChanged);
            helper = helper.Register<bool>(ref HideCaptionIconProperty, nameof(HideCaptionIcon), false,
                FrameworkPropertyMetadataOptions.None,
                OnTitleBarItemVisibilityPropertyChanged);
            helper = helper.Register<bool>(ref HideCaptionTextProperty, nameof(HideCaptionText), false,
                FrameworkPropertyMetadataOptions.None,
                OnTitleBarItemVisibilityPropertyChanged);
            helper = helper.Register<bool>(ref DisableMinimizeProperty, nameof(DisableMinimize), false,
                FrameworkPropertyMetadataOptions.None,
                OnSystemButtonDisabledPropertyChanged);
            helper = helper.Register<bool>(ref DisableMaximizeProperty, nameof(DisableMaximize), false,
                FrameworkPropertyMetadataOptions.None,
                OnSystemButtonDisabledPropertyChanged);
            helper = helper.Register<bool>(ref DisableSystemMenuProperty, nameof(DisableSystemMenu), false,
                FrameworkPropertyMetadataOptions.None,
                OnSystemButtonDisabledPropertyChanged);
            helper = helper.Register<bool>(ref IsDragAnywhereEnabledProperty, nameof(IsDragAnywhereEnabled), false);
            helper = helper.Register<bool>(ref IsVerticalResizeDisabledProperty, nameof(IsVerticalResizeDisabled), false,
                FrameworkPropertyMetadataOptions.None,
                OnResizeDisabledPropertyChanged);
            helper = helper.Register<bool>(ref IsHorizontalResizeDisabledProperty, nameof(IsHorizontalResizeDisabled), false,
                FrameworkPropertyMetadataOptions.None,
                OnResizeDisabledPropertyChanged);
            // Has no change callback. The value comes from Dwm.IsCompositionEnabled in the
            // constructor and is refreshed on theme or composition change messages.
            helper = helper.RegisterReadOnly<bool>(ref IsCompositionEnabledPropertyKey, nameof(IsCompositionEnabled), false);
            helper = helper.RegisterReadOnly<ThemeRenderingState>(ref ThemeRenderingStatePropertyKey, nameof(ThemeRenderingState),
                ThemeRenderingState.Classic,
                FrameworkPropertyMetadataOptions.None,
                OnThemeRenderingStatePropertyChanged);
            helper.RegisterReadOnly<HitTestValue>(ref CurrentMouseAreaPropertyKey, nameof(CurrentMouseArea), HitTestValue.Nowhere,
                FrameworkPropertyMetadataOptions.None,
                OnCurrentMouseAreaPropertyChanged);

            // These copies must come after the RegisterReadOnly calls, because the keys are still
            // null until then.
            IsCompositionEnabledProperty = IsCompositionEnabledPropertyKey.DependencyProperty;
            ThemeRenderingStateProperty = ThemeRenderingStatePropertyKey.DependencyProperty;
            CurrentMouseAreaProperty = CurrentMouseAreaPropertyKey.DependencyProperty;

            // Tunnel strategy: handlers run from the root toward the source, and the source here
            // is the window itself.
            ThemeChangedEvent = EventManager.RegisterRoutedEvent("ThemeChanged",
                RoutingStrategy.Tunnel, typeof(ThemeChangedEventHandler), typeof(WindowEx));

            NCHitTestEvent = EventManager.RegisterRoutedEvent("NCHitTest",
                RoutingStrategy.Bubble, typeof(HitTestEventHandler), typeof(WindowEx));

            // The preview event tunnels from the window down to the element under the mouse, and
            // NCHitTest then bubbles back up. Both share HitTestEventHandler, so one handler type
            // can serve either stage.
            PreviewNCHitTestEvent = EventManager.RegisterRoutedEvent("PreviewNCHitTest",
                RoutingStrategy.Tunnel, typeof(HitTestEventHandler), typeof(WindowEx));

            // Lets a BorderBrush change on a WindowEx trigger OnBorderBrushChanged, which forces a
            // frame repaint while SuppressNCArea is on.
            OverridePropertyHelpers.OverrideMetadata(Control.BorderBrushProperty, typeof(WindowEx),
                OnBorderBrushPropertyChanged);

            // The Loaded class handler drives OnLoaded(firstLoad), which tells the first load
            // apart from later reloads.
            EventManager.RegisterClassHandler(typeof(WindowEx), LoadedEvent,
                new RoutedEventHandler(OnLoadedEvent));

            EventManager.RegisterClassHandler(typeof(WindowEx), NCHitTestEvent,
                new HitTestEventHandler(OnNCHitTestEvent));

            EventManager.RegisterClassHandler(typeof(WindowEx), PreviewNCHitTestEvent,
                new HitTestEventHandler(OnPreviewNCHitTestEvent));

            EventManager.RegisterClassHandler(typeof(WindowEx), ThemeChangedEvent,
                new ThemeChangedEventHandler(OnThemeChangedEvent));
        }

        /// <summary>
        /// Sets up change tracking for the inherited window properties and takes an initial
        /// snapshot of composition and theme state. Nothing native happens here, because no window
        /// handle exists yet.
        /// </summary>
        public WindowEx()
        {
            _resizeMode = new ActiveProperty<Window, ResizeMode>(this, ResizeModeProperty);
            _windowStyle = new ActiveProperty<Window, WindowStyle>(this, WindowStyleProperty);
            _windowState = new ActiveProperty<Window, WindowState>(this, WindowStateProperty);

            _resizeMode.ValueChanged += OnResizeModeChanged;
            _windowStyle.ValueChanged += OnWindowStyleChanged;
            _windowState.ValueChanged += OnWindowStateChanged;

            // Both values are snapshots. HandleThemeChangedMessage refreshes them when
            // WM_THEMECHANGED or WM_DWMCOMPOSITIONCHANGED arrives through the hook.
            IsCompositionEnabled = Dwm.IsCompositionEnabled;
            this.ThemeRenderingState = GetThemeRenderingState();

            this.Loaded += (_, _) => { };
        }

        #endregion CLR Constructor

        #region Properties

        /// <summary>
        /// Null until OnApplyTemplate finds PART_RootElement.
        /// </summary>
        protected UIElement RootElement => _rootElement;

        public bool SuppressNCArea
        {
            get { return (bool)GetValue(SuppressNCAreaProperty); }
            set { SetValue(SuppressNCAreaProperty, value); }
        }

        public bool HideCaptionIcon
        {
            get { return (bool)GetValue(HideCaptionIconProperty); }
            set { SetValue(HideCaptionIconProperty, value); }
        }

        public bool HideCaptionText
        {
            get { return (bool)GetValue(HideCaptionTextProperty); }
            set { SetValue(HideCaptionTextProperty, value); }
        }

        public bool DisableMinimize
        {
            get { return (bool)GetValue(DisableMinimizeProperty); }
            set { SetValue(DisableMinimizeProperty, value); }
        }

        public bool DisableMaximize
        {
            get { return (bool)GetValue(DisableMaximizeProperty); }
            set { SetValue(DisableMaximizeProperty, value); }
        }

        public bool DisableSystemMenu
        {
            get { return (bool)GetValue(DisableSystemMenuProperty); }
            set { SetValue(DisableSystemMenuProperty, value); }
        }

        public bool IsDragAnywhereEnabled
        {
            get { return (bool)GetValue(IsDragAnywhereEnabledProperty); }
            set { SetValue(IsDragAnywhereEnabledProperty, value); }
        }

        public bool IsVerticalResizeDisabled
        {
            get { return (bool)GetValue(IsVerticalResizeDisabledProperty); }
            set { SetValue(IsVerticalResizeDisabledProperty, value); }
        }

        public bool IsHorizontalResizeDisabled
        {
            get { return (bool)GetValue(IsHorizontalResizeDisabledProperty); }
            set { SetValue(IsHorizontalResizeDisabledProperty, value); }
        }

        /// <summary>
        /// Disabling only one axis still counts as resizable. For example, with
        /// IsVerticalResizeDisabled true, IsHorizontalResizeDisabled false and ResizeMode
        /// CanResizeWithGrip, this returns true. Only both flags set, or a non-resizing ResizeMode,
        /// gives false.
        /// </summary>
        public bool IsResizable
        {
            get
            {
                // Optimization
                if (IsVerticalResizeDisabled && IsHorizontalResizeDisabled)
                {
                    return false;
                }
                return IsResizableMode;
            }
        }

        /// <summary>
        /// With a handle, this reads the live WS_MINIMIZEBOX bit. Without one, GetWindowStyleState
        /// returns the supplied default: 0 when DisableMinimize is true, so the result is false, or
        /// WS_MINIMIZEBOX otherwise, so the result is true.
        /// </summary>
        public bool IsMinimizable => GetWindowStyleState(_windowHandle, NativeConstants.WS_MINIMIZEBOX, DisableMinimize ? 0 : NativeConstants.WS_MINIMIZEBOX) == NativeConstants.WS_MINIMIZEBOX;

        /// <summary>
        /// Same pattern as IsMinimizable, using WS_MAXIMIZEBOX and DisableMaximize.
        /// </summary>
        public bool IsMaximizable => GetWindowStyleState(_windowHandle, NativeConstants.WS_MAXIMIZEBOX, DisableMaximize ? 0 : NativeConstants.WS_MAXIMIZEBOX) == NativeConstants.WS_MAXIMIZEBOX;

        public bool IsCompositionEnabled
        {
            get { return (bool)GetValue(IsCompositionEnabledProperty); }
            private set { SetValue(IsCompositionEnabledPropertyKey, value); }
        }

        /// <summary>
        /// The setter writes through the private key, and only when the new value differs from the
        /// current one.
        /// </summary>
        public ThemeRenderingState ThemeRenderingState
        {
            get { return (ThemeRenderingState)GetValue(ThemeRenderingStateProperty); }
            private set
            {
                if (this.ThemeRenderingState != value)
                {
                    this.SetValue(ThemeRenderingStatePropertyKey, value);
                }
            }
        }

        public HitTestValue CurrentMouseArea
        {
            get { return (HitTestValue)GetValue(CurrentMouseAreaProperty); }
            private set { SetValue(CurrentMouseAreaPropertyKey, value); }
        }

        /// <summary>
        /// Reads the property from any object. Only WindowEx instances set it, so other objects
        /// report the default value.
        /// </summary>
        public static HitTestValue GetCurrentMouseArea(DependencyObject obj)
        {
            return (HitTestValue)obj.GetValue(CurrentMouseAreaProperty);
        }

        /// <summary>
        /// Overrides the read-only property's metadata for another type so its callback runs on
        /// changes; the key is needed because the property is read-only. WPF allows only one
        /// metadata override per type, so a second call for the same type throws.
        /// </summary>
        public static void AddCurrentMouseAreaListener(Type forType, PropertyChangedCallback propertyChangeCallback)
        {
            CurrentMouseAreaProperty.OverrideMetadata(forType,
                new FrameworkPropertyMetadata(propertyChangeCallback), CurrentMouseAreaPropertyKey);
        }

        protected IntPtr WindowHandle => _windowHandle;

        protected HwndSource HwndSource => _hwndSource;

        /// <summary>
        /// True from a successful InitializeHwndSource until the HwndSource is disposed.
        /// </summary>
        protected bool IsSourceInitialized => _hwndSource != null;

        /// <summary>
        /// True only for ResizeMode.NoResize combined with WindowStyle.None, meaning no frame at
        /// all.
        /// </summary>
        protected internal bool IsBlank => ResizeMode == ResizeMode.NoResize && WindowStyle == WindowStyle.None;

        protected internal bool HasBorder => IsResizableMode || WindowStyle != WindowStyle.None;

        protected internal bool IsResizableMode
        {
            get
            {
                ResizeMode currentResizeMode = ResizeMode;
                return currentResizeMode == ResizeMode.CanResize || currentResizeMode == ResizeMode.CanResizeWithGrip;
            }
        }

        /// <summary>
        /// Set between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE. It only updates while the message hook
        /// is attached.
        /// </summary>
        protected bool IsSizingOrMoving { get; private set; }

        #endregion Properties

        #region Public Events

        public event ThemeChangedEventHandler ThemeChanged
        {
            add { AddHandler(ThemeChangedEvent, value); }
            remove { RemoveHandler(ThemeChangedEvent, value); }
        }

        public event HitTestEventHandler NCHitTest
        {
            add { AddHandler(NCHitTestEvent, value); }
            remove { RemoveHandler(NCHitTestEvent, value); }
        }

        public event HitTestEventHandler PreviewNCHitTest
        {
            add { AddHandler(PreviewNCHitTestEvent, value); }
            remove { RemoveHandler(PreviewNCHitTestEvent, value); }
        }

        /// <summary>
        /// Raised from WM_ACTIVATEAPP, so it fires only while the message hook is attached.
        /// </summary>
        public event EventHandler ApplicationActivated;

        public event EventHandler ApplicationDeactivated;

        /// <summary>
        /// Objects that are not UIElements are ignored without error, and the same applies to the
        /// other static add and remove helpers below.
        /// </summary>
        public static void AddThemeChangedHandler(DependencyObject obj, ThemeChangedEventHandler handler)
        {
            UIElement el = obj as UIElement;
            if (el != null)
            {
                el.AddHandler(ThemeChangedEvent, handler);
            }
        }

        public static void RemoveThemeChangedHandler(DependencyObject obj, ThemeChangedEventHandler handler)
        {
            UIElement el = obj as UIElement;
            if (el != null)
            {
                el.RemoveHandler(ThemeChangedEvent, handler);
            }
        }

        public static void AddNCHitTestHandler(DependencyObject obj, HitTestEventHandler handler)
        {
            UIElement el = obj as UIElement;
            if (el != null)
            {
                el.AddHandler(NCHitTestEvent, handler);
            }
        }

        public static void RemoveNCHitTestHandler(DependencyObject obj, HitTestEventHandler handler)
        {
            UIElement el = obj as UIElement;
            if (el != null)
            {
                el.RemoveHandler(NCHitTestEvent, handler);
            }
        }

        public static void AddPreviewNCHitTestHandler(DependencyObject obj, HitTestEventHandler handler)
        {
            UIElement el = obj as UIElement;
            if (el != null)
            {
                el.AddHandler(PreviewNCHitTestEvent, handler);
            }
        }

        public static void RemovePreviewNCHitTestHandler(DependencyObject obj, HitTestEventHandler handler)
        {
            UIElement el = obj as UIElement;
            if (el != null)
            {
                el.RemoveHandler(PreviewNCHitTestEvent, handler);
            }
        }

        #endregion Public Events

        #region Protected Methods

        #region GetMonitorAreas
        /// <summary>
        /// Returns the full monitor rectangle and puts the monitor's work area in workArea. Both
        /// are in screen coordinates.
        /// </summary>
        private static RECT GetMonitorAreas(nint hMonitor, out RECT workArea)
        {
            MONITORINFO monitorInfo = NativeMethods.GetMonitorInfo(hMonitor);
            workArea = monitorInfo.rcWork;
            return monitorInfo.rcMonitor;
        }
        #endregion GetMonitorAreas

        #region HandleGetMinMaxInfoMessage Overrides

        /// <summary>
        /// All sizes are device pixels taken from MINMAXINFO. The caller copies the ref values back
        /// only when this returns true, which in this implementation happens only when a resize
        /// axis is disabled.
        /// </summary>
        protected virtual bool HandleGetMinMaxInfoMessage(
            ref Point maximizedPosition, ref Size maximizedSize,
            ref Size minTrackingSize, ref Size maxTrackingSize)
        {
            // Windows reads ptMaxSize and ptMaxPosition as values for the primary monitor and
            // adapts them to the monitor the window maximizes on, so the sizes below are expressed
            // relative to the primary monitor.
            if (SuppressNCArea)
            {
                nint monitor = NativeMethods.MonitorFromWindow(WindowHandle, NativeConstants.MONITOR_DEFAULTTONEAREST);
                // The primary monitor is the one whose area contains the screen origin, so the
                // monitor at point (0,0) is the primary one.
                nint primaryMonitor = NativeMethods.MonitorFromPoint(new POINT(0, 0), NativeConstants.MONITOR_DEFAULTTOPRIMARY);
                if (primaryMonitor != IntPtr.Zero)
                {
                    RECT rectPrimary = GetMonitorAreas(primaryMonitor, out RECT rectPrimaryWorkArea);
                    if (monitor != primaryMonitor)
                    {
                        RECT rectMonitor = GetMonitorAreas(monitor, out RECT rectMonitorWorkArea);

                        // These are the space the work area leaves out on each axis. For example,
                        // a 1920x1080 monitor with a 1920x1040 work area gives borderSizeX 0 and
                        // borderSizeY 40.
                        int borderSizeX = RECTHelpers.AbsWidth(rectMonitor) - RECTHelpers.AbsWidth(rectMonitorWorkArea);
                        int borderSizeY = RECTHelpers.AbsHeight(rectMonitor) - RECTHelpers.AbsHeight(rectMonitorWorkArea);

                        // Continuing that example with a 2560x1440 primary monitor, the maximized
                        // size becomes 2560x1400, so after Windows adapts it the secondary
                        // monitor's work area is still kept clear.
                        maximizedSize = new Size(
                            RECTHelpers.AbsWidth(rectPrimary) - borderSizeX,
                            RECTHelpers.AbsHeight(rectPrimary) - borderSizeY
                        );
                        // This is the offset of the work area inside its monitor. For example, a
                        // 40-pixel taskbar along the top gives (0,40).
                        maximizedPosition = new Point(
                            Math.Abs(rectMonitorWorkArea.X - rectMonitor.X),
                            Math.Abs(rectMonitorWorkArea.Y - rectMonitor.Y)
                        );
                    }
                    else
                    {
                        maximizedSize = new Size(
                            RECTHelpers.AbsWidth(rectPrimaryWorkArea),
                            RECTHelpers.AbsHeight(rectPrimaryWorkArea)
                        );
                        maximizedPosition = new Point(
                            Math.Abs(rectPrimaryWorkArea.X - rectPrimary.X),
                            Math.Abs(rectPrimaryWorkArea.Y - rectPrimary.Y)
                        );
                    }
                }
                else if (monitor != IntPtr.Zero)
                {
                    RECT rectMonitor = GetMonitorAreas(monitor, out RECT rectMonitorWorkArea);

                    maximizedSize = new Size(
                        RECTHelpers.AbsWidth(rectMonitorWorkArea),
                        RECTHelpers.AbsHeight(rectMonitorWorkArea)
                    );
                    maximizedPosition = new Point(
                        Math.Abs(rectMonitorWorkArea.X - rectMonitor.X),
                        Math.Abs(rectMonitorWorkArea.Y - rectMonitor.Y)
                    );
                }
            }

            if (this.MinWidth > minTrackingSize.Width)
            {
                minTrackingSize.Width = this.MinWidth;
            }
            if (this.MinHeight > minTrackingSize.Height)
            {
                minTrackingSize.Height = this.MinHeight;
            }

            // Window.MaxWidth defaults to positive infinity, so the native limit is only lowered
            // when a finite MaxWidth is set.
            if (this.MaxWidth < maxTrackingSize.Width)
            {
                maxTrackingSize.Width = this.MaxWidth;
            }
            if (this.MaxHeight < maxTrackingSize.Height)
            {
                maxTrackingSize.Height = this.MaxHeight;
            }

            //-- Override min/max handling if resize is disabled --
            bool isDisableX = IsHorizontalResizeDisabled;
            bool isDisableY = IsVerticalResizeDisabled;
            if (isDisableX || isDisableY)
            {
                // Setting minimum and maximum tracking to the current size freezes that axis
                // during a drag. The int cast truncates, so a converted width of 1200.6 becomes
                // 1200.
                Point actualSize = PixelConverter.ToDevice(new Point(this.ActualWidth, this.ActualHeight));

                if (isDisableX)
                {
                    minTrackingSize.Width = maxTrackingSize.Width = (int)actualSize.X;
                }
                if (isDisableY)
                {
                    minTrackingSize.Height = maxTrackingSize.Height = (int)actualSize.Y;
                }

                // Returning true here is what makes the caller write all four values, including
                // any SuppressNCArea maximize adjustments, back into MINMAXINFO.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unmarshals MINMAXINFO from lParam and passes its maximize and tracking values to the
        /// virtual handler as WPF Point and Size values. The struct is written back only if the
        /// handler returns true; otherwise Windows keeps its own values.
        /// </summary>
        private bool HandleGetMinMaxInfoMessageInternal(IntPtr handle, IntPtr wParam, IntPtr lParam, ref IntPtr result)
        {
            MINMAXINFO minMaxInfo = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO))!;

            Point minPosition = minMaxInfo.ptMaxPosition.ToPoint();
            Size minSize = minMaxInfo.ptMaxSize.ToSize();
            Size minTrack = minMaxInfo.ptMinTrackSize.ToSize();
            Size maxTrack = minMaxInfo.ptMaxTrackSize.ToSize();

            if (HandleGetMinMaxInfoMessage(ref minPosition, ref minSize, ref minTrack, ref maxTrack))
            {
                minMaxInfo.ptMinTrackSize = minTrack.ToPOINT();
                minMaxInfo.ptMaxTrackSize = maxTrack.ToPOINT();
                minMaxInfo.ptMaxSize = minSize.ToPOINT();
                minMaxInfo.ptMaxPosition = minPosition.ToPOINT();

                // fDeleteOld is false because the struct holds only plain value fields, with no
                // owned memory to free.
                Marshal.StructureToPtr(minMaxInfo, lParam, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves and sizes the window to exactly the work area of its nearest monitor. NOZORDER
        /// keeps its z-order, so the HWND.TOP argument is ignored.
        /// </summary>
        private void SetMaximizedSizeAndPosition(IntPtr handle)
        {
            nint monitor = NativeMethods.MonitorFromWindow(handle, NativeConstants.MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                GetMonitorAreas(monitor, out RECT workArea);

                NativeMethods.SetWindowPos(handle, HWND.TOP, workArea.X, workArea.Y,
                    RECTHelpers.AbsWidth(workArea), RECTHelpers.AbsHeight(workArea),
                    (int)SWP.NOZORDER);
            }
        }

        /// <summary>
        /// Returns false in every case, so default WM_SIZE processing still runs after the window
        /// has been moved into the work area.
        /// </summary>
        protected virtual bool HandleSizeMessage(IntPtr handle, int sizingType, Size clientSize, IntPtr lParam, ref IntPtr result)
        {
            if (SuppressNCArea && sizingType == /*SIZE_MAXIMIZED*/2)
            {
                SetMaximizedSizeAndPosition(handle);
            }
            return false;
        }

        #endregion HandleGetMinMaxInfoMessage Overrides

        #region Wndproc Helper Overrides

        protected virtual bool HandleWindowPosChangedMessage(IntPtr handle, IntPtr wParam, IntPtr lParam, ref IntPtr result)
        {
            // handle in derived classes
            return false;
        }

        protected virtual bool HandleSysCommandMessage(IntPtr hWnd, SC sysCommand, IntPtr lParam,
            Point point, ref IntPtr result)
        {
            return false;
        }

        /// <summary>
        /// Passing -1 as lParam tells DefWindowProc to process activation without repainting the
        /// non-client area, so the default frame is not drawn over the custom one.
        /// </summary>
        protected virtual bool HandleNCActivateMessage(IntPtr handle, IntPtr wParam, IntPtr lParam, ref IntPtr result)
        {
            if (SuppressNCArea)
            {
                result = NativeMethods.DefWindowProc(handle, (int)WM.NCACTIVATE, wParam, new IntPtr(-1));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handling WM_NCCALCSIZE with result 0 and leaving the proposed rectangle unchanged makes
        /// the client area equal the whole window, which removes the standard frame.
        /// </summary>
        protected virtual bool HandleNCCalcSizeMessage(IntPtr handle, IntPtr wParam, IntPtr lParam, ref IntPtr result)
        {
            if (SuppressNCArea)
            {
                // When wParam is nonzero, lParam points to NCCALCSIZE_PARAMS, whose first member
                // is the proposed window rectangle. Reading a single RECT from lParam therefore
                // gets that rectangle.
                if (wParam != IntPtr.Zero && IsResizable)
                {
                    WINDOWPLACEMENT windowPlacement = NativeMethods.GetWindowPlacement(WindowHandle);
                    if (windowPlacement.showCmd == SW.SHOWNORMAL)
                    {
                        //Adjust the bottom edge upwards by 1 pixel to ensure the Window DC is invalidated periodically
                        RECT rc = (RECT)Marshal.PtrToStructure(lParam, typeof(RECT))!;
                        // For example, Top 100 and Bottom 700 become Bottom 699. Math.Max keeps
                        // Bottom from moving above Top when the height is already zero.
                        rc.Bottom = Math.Max(rc.Top, rc.Bottom - 1);
                        Marshal.StructureToPtr(rc, lParam, false);
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Always reports the message as handled. With SuppressNCArea the managed hit test decides
        /// the result, with Client as the fallback; otherwise Windows computes the result, and the
        /// disabled-axis flags are applied to it before it is returned.
        /// </summary>
        protected virtual bool HandleNCHitTestMessage(IntPtr handle, IntPtr wParam, IntPtr lParam, Point screenCoordinate,
            ref IntPtr result)
        {
            if (SuppressNCArea)
            {
                //-- Use existing handling to determine where things are --
                HitTestValue hitTestResult = HitTestValue.Client;
                if (DoNCHitTest(screenCoordinate, out hitTestResult))
                {
                    CurrentMouseArea = hitTestResult;
                    result = new IntPtr((int)FilterResizableBorder(hitTestResult));
                }
                else
                {
                    CurrentMouseArea = HitTestValue.Client;
                    result = new IntPtr((int)HitTestValue.Client);
                }
            }
            else
            {
                bool disableX = IsVerticalResizeDisabled;
                bool disableY = IsHorizontalResizeDisabled;
                // Windows computes the area for the normal frame. The raw value is stored as
                // CurrentMouseArea before filtering.
                CurrentMouseArea = (HitTestValue)NativeMethods.DefWindowProc(handle, (int)WM.NCHITTEST, wParam, lParam).ToInt32();
                result = new IntPtr((int)CurrentMouseArea.FilterResizableBorder(disableX, disableY));
            }
            return true;
        }

        /// <summary>
        /// While the window is resizable, in normal state and SuppressNCArea is on, this paints the
        /// whole window DC with the background color, then draws a one-pixel border on all four
        /// edges. Returning handled with result 0 keeps Windows from drawing its own frame.
        /// </summary>
        protected virtual bool HandleNCPaintMessage(IntPtr handle, IntPtr wParam, IntPtr lParam, ref IntPtr result)
        {
            if (SuppressNCArea && IsResizable)
            {
                WINDOWPLACEMENT windowPlacement = NativeMethods.GetWindowPlacement(WindowHandle);
                if (windowPlacement.showCmd == SW.SHOWNORMAL)
                {
                    // A wParam of 1 means the whole window needs repainting, so no clip region is
                    // passed. Any other value is the update region handle.
                    IntPtr rgn = ((int)wParam == 1) ? IntPtr.Zero : wParam;

                    nint hDC = NativeMethods.GetDCEx(handle, rgn, DCX.LOCKWINDOWUPDATE | DCX.WINDOW | DCX.CACHE);
                    if (hDC != IntPtr.Zero)
                    {
                        try
                        {
                            RECT rc = NativeMethods.GetWindowRect(handle);
                            // The window DC's origin is the window's top-left corner, so the
                            // rectangle is moved there. For example, (100,50)-(900,650) becomes
                            // (0,0)-(800,600).
                            rc.Offset(-rc.X, -rc.Y);

                            //-- Fill in all borders --
                            System.Windows.Media.Color bkColor = GetCurrentBackgroundColor();
                            // GDI expects a COLORREF laid out as 0x00BBGGRR. For example, R 26, G
                            // 136, B 211 packs to 0x00D3881A.
                            nint bkBrush = NativeMethods.CreateSolidBrush((uint)(bkColor.B << 16) | (uint)(bkColor.G << 8) | bkColor.R);
                            try
                            {
                                NativeMethods.FillRect(hDC, ref rc, bkBrush);
                            }
                            finally
                            {
                                // GDI brushes are owned by the caller and must be deleted. The
                                // finally block deletes it even if FillRect throws.
                                NativeMethods.DeleteObject(bkBrush);
                            }

                            //-- Draw borders around window --
                            System.Windows.Media.Color borderColor = GetCurrentBorderColor();
                            nint brush = NativeMethods.CreateSolidBrush(
                                (uint)(borderColor.B << 16) | (uint)(borderColor.G << 8) | borderColor.R);
                            try
                            {
                                RECT borderRect = rc;
                                //-- Left Border --
                                borderRect.Right = borderRect.Left + 1;
                                NativeMethods.FillRect(hDC, ref borderRect, brush);

                                //-- Top Border --
                                borderRect = rc;
                                borderRect.Bottom = borderRect.Top + 1;
                                NativeMethods.FillRect(hDC, ref borderRect, brush);

                                //-- Right Border --
                                borderRect = rc;
                                borderRect.Left = borderRect.Right - 1;
                                NativeMethods.FillRect(hDC, ref borderRect, brush);

                                //-- Bottom Border --
                                borderRect = rc;
                                borderRect.Top = borderRect.Bottom - 1;
                                NativeMethods.FillRect(hDC, ref borderRect, brush);
                            }
                            finally
                            {
                                NativeMethods.DeleteObject(brush);
                            }
                        }
                        finally
                        {
                            // Every DC from GetDCEx is released here, even if painting throws.
                            NativeMethods.ReleaseDC(handle, hDC);
                        }
                    }

                    result = IntPtr.Zero;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A solid Background wins. Without one, the color depends on whether the window is active.
        /// </summary>
        private System.Windows.Media.Color GetCurrentBackgroundColor()
        {
            if (Background is SolidColorBrush scb)
            {
                return scb.Color;
            }
            else if (!IsActive)
            {
                return Color.FromRgb(240, 240, 240);
            }

            return Colors.White;
        }

        /// <summary>
        /// A solid BorderBrush wins. Without one, the inactive and active fallbacks differ so the
        /// frame shows focus.
        /// </summary>
        private System.Windows.Media.Color GetCurrentBorderColor()
        {
            if (BorderBrush is SolidColorBrush scb)
            {
                return scb.Color;
            }
            else if (!IsActive)
            {
                return Color.FromRgb(128, 128, 128);
            }

            return Color.FromRgb(26, 136, 211);
        }

        /// <summary>
        /// Resizable windows drop the forced DWM shadow and non-resizable ones get it. It is called
        /// on ResizeMode changes, on axis-flag changes while SuppressNCArea is on, and at source
        /// initialization.
        /// </summary>
        private void UpdateDropShadow()
        {
            if (IsResizable)
            {
                RemoveDropShadow();
            }
            else
            {
                SetDropShadow();
            }
        }

        protected virtual bool HandleNCMouseDownMessage(IntPtr handle, IntPtr wParam, IntPtr lParam,
            System.Windows.Input.MouseButton button, HitTestValue hitTestValue, Point screenCoordinate, ref IntPtr result)
        {
            // handle in derived classes
            return false;
        }

        protected virtual bool HandleNCMouseUpMessage(IntPtr handle, IntPtr wParam, IntPtr lParam,
            System.Windows.Input.MouseButton button, HitTestValue hitTestValue, Point screenCoordinate, ref IntPtr result)
        {
            // A right-button release on the caption opens the system menu at the cursor, because
            // the standard frame that would normally do this is suppressed.
            if (SuppressNCArea && hitTestValue == HitTestValue.Caption && button == System.Windows.Input.MouseButton.Right)
            {
                ShowSystemMenu(screenCoordinate);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A helper for derived hit-test handlers: it asks DWM first, so caption buttons drawn by
        /// DWM get proper results. It requires both the cached flag and the live composition state
        /// to be on, and returns false so the caller can fall back to its own test.
        /// </summary>
        protected bool NCHitTest_DwmDefault(IntPtr handle, IntPtr wParam, IntPtr lParam, Point screenCoordinate, ref IntPtr result)
        {
            if (IsCompositionEnabled && Dwm.IsCompositionEnabled)
            {
                if (Dwm.DefWindowProc(handle, (int)WM.NCHITTEST, wParam, lParam, out result))
                {
                    if ((int)HitTestValue.Reduce == result.ToInt32())
                    {
                        /* This is where the DWM would (incorrectly) say that the maximize button
                         * is in a non-functional hit test area.  DWM requires that the regular
                         * frame is drawn in a mutated for for this hit test case to be "normal"
                         * so that the caption buttons are drawn as bitmaps.  Because we extend
                         * the frame but don't retemplate the caption bar, we have to have some
                         * work-around.
                         */

                        result = new IntPtr((int)HitTestValue.MaximizeButton);
                        /* Also, the DWM would attempt to render this caption button as "disabled"
                         * because it "doesn't know" what the action should be.  Instead, we dont'
                         * have an accurate hit test case to return (we have a manual test case).
                         */
                    }

                    // Every DWM result, including the remapped one, goes through the disabled-axis
                    // filter before it is returned.
                    result = FilterResizableBorder(result);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports resize edges only in normal show state, so maximized and minimized windows never
        /// report them. The frame is 5 logical units converted to device pixels and rounded up; for
        /// example, 6.25 becomes 7, and each corner then spans 21 pixels (three times the larger
        /// side).
        /// </summary>
        private bool TestResizeBorder(POINT screenPoint, RECT windowRect, out HitTestValue hitTestResult)
        {
            WINDOWPLACEMENT windowPlacement = NativeMethods.GetWindowPlacement(WindowHandle);
            if (windowPlacement.showCmd != SW.SHOWNORMAL)
            {
                hitTestResult = HitTestValue.Nowhere;
                return false;
            }

            // Converts the screen point to coordinates relative to the window's top-left corner,
            // which is what GetBorderFromPoint measures against.
            int hitX = screenPoint.x - windowRect.X;
            int hitY = screenPoint.y - windowRect.Y;

            Size deviceResizeFrame = PixelConverter.ToDevice(5d, 5d);
            int devResizeFrameWidth = (int)Math.Ceiling(deviceResizeFrame.Width);
            int devResizeFrameHeight = (int)Math.Ceiling(deviceResizeFrame.Height);

            hitTestResult = NativeHitTestValueHelpers.GetBorderFromPoint(
                hitX, hitY, devResizeFrameWidth, devResizeFrameHeight, devResizeFrameWidth, devResizeFrameHeight,
                windowRect.Width, windowRect.Height,
                Math.Max(devResizeFrameWidth, devResizeFrameHeight) * 3);

            return hitTestResult != HitTestValue.Nowhere;
        }

        /// <summary>
        /// Decides the hit result in layers: resize edge, preview event, bubbling event, attached
        /// value. It returns true when a layer decided. It returns false with Client for an
        /// undecided point inside the window and false with Nowhere for a point outside it.
        /// </summary>
        private bool DoNCHitTest(Point screenCoordinate, out HitTestValue hitTestResult)
        {
            RECT windowRect = NativeMethods.GetWindowRect(WindowHandle);
            POINT screenPoint = screenCoordinate.ToPOINT();

            if (windowRect.Contains(screenPoint))
            {
                HitTestValue hitTest;
                // An edge result is accepted unless filtering turns it into plain Border. In that
                // case, content under the point gets a chance to claim the point instead.
                if (TestResizeBorder(screenPoint, windowRect, out hitTest)
                    && FilterResizableBorder(hitTest) != HitTestValue.Border)
                {
                    hitTestResult = hitTest;
                    return true;
                }

                //-- Test content area in two stages --
                Point wpfCoordinate = this.PointFromScreen(screenCoordinate);
                // When nothing is under the point, the window itself is used as the hit element.
                IInputElement wpfControl = this.InputHitTest(wpfCoordinate) ?? (IInputElement)this;
                if (wpfControl != null)
                {
                    UIElement wpfElement = VisualTreeUtils.SourceOrVisualParent<UIElement>(wpfControl) ?? this;
                    HitTestEventArgs hitEventArgs;

                    //-- First, always test NC-hit-test tunneling preview --
                    hitEventArgs = new PreviewNCHitTestEventArgs(wpfElement, screenCoordinate, HitTestValue.Client);
                    // The args object starts at Client and collects whatever a handler sets. Only
                    // Handled decides whether that result is used.
                    if (RaiseNCHitTestEvent(wpfElement, hitEventArgs, out hitTestResult))
                    {
                        return true;
                    }

                    //-- Next, test NC-hit-test bubbling --
                    hitEventArgs = new NCHitTestEventArgs(wpfElement, screenCoordinate, HitTestValue.Client);
                    if (RaiseNCHitTestEvent(wpfElement, hitEventArgs, out hitTestResult))
                    {
                        return true;
                    }

                    //-- Finally, test control attached properties --
                    HitTestValue? attachedPropertyHitTestResult = HitTestValueHelpers.GetNcHitTestValue(wpfElement);
                    if (attachedPropertyHitTestResult.HasValue)
                    {
                        hitTestResult = attachedPropertyHitTestResult.Value;
                        return true;
                    }
                }

                //-- Content we don't know about should render as the client --
                hitTestResult = HitTestValue.Client;
                return false;
            }

            hitTestResult = HitTestValue.Nowhere;
            return false;
        }

        /// <summary>
        /// The same args object carries the starting result into the event and brings the handlers'
        /// result back out. Handled tells the caller whether to stop.
        /// </summary>
        private static bool RaiseNCHitTestEvent(UIElement source, HitTestEventArgs args, out HitTestValue hitTestResult)
        {
            source.RaiseEvent(args);
            hitTestResult = args.HitTestResult;
            return args.Handled;
        }

        /// <summary>
        /// UpdateSystemMenu returns zero when it did not rewrite the menu, so the menu handle is
        /// then fetched directly. The chosen command, or zero when cancelled, is posted back as
        /// WM_SYSCOMMAND so Windows carries it out as if it came from the real menu.
        /// </summary>
        protected void ShowSystemMenu(Point screenCoordinate)
        {
            if (_windowHandle != IntPtr.Zero)
            {
                nint hMenu = UpdateSystemMenu();
                if (hMenu == IntPtr.Zero)
                {
                    hMenu = NativeMethods.GetSystemMenu(_windowHandle, false);
                }

                uint rslt = NativeMethods.TrackPopupMenuEx(hMenu, /*TPM_RETURNCMD | TPM_RIGHTBUTTON*/ 0x0102u,
                    (int)screenCoordinate.X, (int)screenCoordinate.Y, _windowHandle, IntPtr.Zero);

                if (rslt != 0)
                {
                    NativeMethods.PostMessage(_windowHandle, (int)WM.SYSCOMMAND, new IntPtr(rslt), IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// A left double-click closes the window. A right click, or a left click with no anchor
        /// visual, opens the menu at the cursor. A left click with an anchor opens it at the
        /// anchor's top-left corner. Events already handled are ignored.
        /// </summary>
        protected void HandleSystemMenuClick(
            System.Windows.Input.MouseButtonEventArgs e, System.Windows.Media.Visual? contentAreaVisual = null)
        {
            if (!e.Handled)
            {
                if (e.ClickCount >= 2)
                {
                    if (e.ChangedButton == MouseButton.Left)
                    {
                        e.Handled = true;
                        this.Close();
                    }
                }
                else if (e.ChangedButton == MouseButton.Right || (e.ChangedButton == MouseButton.Left && contentAreaVisual == null))
                {
                    e.Handled = true;
                    ShowSystemMenu(this.PointToScreen(e.GetPosition(this)));
                }
                else if (e.ChangedButton == MouseButton.Left && contentAreaVisual != null)
                {
                    e.Handled = true;
                    ShowSystemMenu(contentAreaVisual.PointToScreen(new Point(0, 0)));
                }
            }
        }

        /// <summary>
        /// SWP_FRAMECHANGED makes Windows send WM_NCCALCSIZE again and repaint the frame. NOMOVE,
        /// NOSIZE and NOZORDER keep the geometry and z-order, and NOACTIVATE is added unless
        /// activate is true.
        /// </summary>
        protected void InvalidateNCMeasure(bool activate = false)
        {
            if (_windowHandle != IntPtr.Zero)
            {
                SWP flags = SWP.NOMOVE | SWP.NOSIZE | SWP.NOZORDER | SWP.FRAMECHANGED;
                if (!activate)
                {
                    flags |= SWP.NOACTIVATE;
                }

                NativeMethods.SetWindowPos(_windowHandle, HWND.TOP, 0, 0, 0, 0, (int)flags);
            }
        }

        /// <summary>
        /// Re-runs the managed hit test at the current mouse position. A point outside the window
        /// yields Nowhere.
        /// </summary>
        private void UpdateCurrentMouseArea()
        {
            HitTestValue hitTestResult = HitTestValue.Nowhere;
            //-- Windows returns the NC hit-test value for the Mouse Move --
            DoNCHitTest(NativeHelpers.MousePosition, out hitTestResult);
            CurrentMouseArea = hitTestResult;
        }

        /// <summary>
        /// Sets the bits when state is true and clears them otherwise. It returns true only if the
        /// native style actually changed, and false before a handle exists.
        /// </summary>
        protected bool SetWindowStyle(int style, bool state)
        {
            if (state)
            {
                return SetWindowStyle(_windowHandle, style, 0);
            }
            return SetWindowStyle(_windowHandle, 0, style);
        }

        protected bool SetWindowStyle(int setStyle, int removeStyle)
        {
            return SetWindowStyle(_windowHandle, setStyle, removeStyle);
        }

        /// <summary>
        /// Enables or grays Restore, Move, Size, Minimize and Maximize for the window state. For
        /// example, when minimized, Restore is enabled, Move, Size and Minimize are grayed, and
        /// Maximize follows the WS_MAXIMIZEBOX bit. Passing a state forces the update.
        /// </summary>
        protected IntPtr UpdateSystemMenu(WindowState? windowState = null)
        {
            if (_windowHandle == IntPtr.Zero) return IntPtr.Zero;

            WindowState hwndState = windowState ?? GetHwndState(_windowHandle);

            // The menu handle is returned only when the items were rewritten. Otherwise zero is
            // returned, which ShowSystemMenu treats as a signal to fetch the menu itself.
            if (windowState != null || _lastMenuState != hwndState)
            {
                _lastMenuState = hwndState;

                //-- We shouldn't trigger a WM_STYLECHANGE since we're not actually
                // changing the style.  We just don't want WM_P* handling to get mixed up. --
                bool resetToMenu = SetWindowStyle(_windowHandle, 0, NativeConstants.WS_VISIBLE);

                IntPtr hSysMenu = NativeMethods.GetSystemMenu(_windowHandle, false);
                if (IntPtr.Zero != hSysMenu)
                {
                    // The box and size bits are read after WS_VISIBLE was cleared, which does not
                    // affect them.
                    int intWindowStyle = (NativeMethods.GetWindowLongPtr(_windowHandle, WindowLongParam.GWL_STYLE)).ToInt32();
                    bool hasMinimizeButton = (intWindowStyle & NativeConstants.WS_MINIMIZEBOX) != 0;
                    bool hasMaximizeButton = (intWindowStyle & NativeConstants.WS_MAXIMIZEBOX) != 0;
                    bool hasSize = (intWindowStyle & NativeConstants.WS_SIZEBOX) != 0;
                    switch (hwndState)
                    {
                        case WindowState.Minimized:
                            NativeMethods.EnableMenuItem(hSysMenu, SC.RESTORE, MF.ENABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MOVE, MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.SIZE, MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MINIMIZE, MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MAXIMIZE, hasMaximizeButton ? MF.ENABLED : MF.GRAYED | MF.DISABLED);
                            break;
                        case WindowState.Maximized:
                            NativeMethods.EnableMenuItem(hSysMenu, SC.RESTORE, MF.ENABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MOVE, MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.SIZE, MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MINIMIZE, hasMinimizeButton ? MF.ENABLED : MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MAXIMIZE, MF.GRAYED | MF.DISABLED);
                            break;
                        default:
                            NativeMethods.EnableMenuItem(hSysMenu, SC.RESTORE, MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MOVE, MF.ENABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.SIZE, hasSize ? MF.ENABLED : MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MINIMIZE, hasMinimizeButton ? MF.ENABLED : MF.GRAYED | MF.DISABLED);
                            NativeMethods.EnableMenuItem(hSysMenu, SC.MAXIMIZE, hasMaximizeButton ? MF.ENABLED : MF.GRAYED | MF.DISABLED);
                            break;
                    }
                }


                if (resetToMenu)
                {
                    SetWindowStyle(_windowHandle, NativeConstants.WS_VISIBLE, 0);
                }

                return hSysMenu;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Builds one add mask and one remove mask and applies them in a single style write. For
        /// example, only DisableMaximize true gives a remove mask of WS_MAXIMIZEBOX and an add mask
        /// of WS_MINIMIZEBOX with WS_SYSMENU. It does not refresh the system menu.
        /// </summary>
        protected internal void UpdateSystemButtonEnablement()
        {
            //-- Styles to add --
            int addStyle = 0;
            //-- Styles to remove --
            int remStyle = 0;

            if (DisableMinimize)
            {
                remStyle |= NativeConstants.WS_MINIMIZEBOX;
            }
            else
            {
                addStyle |= NativeConstants.WS_MINIMIZEBOX;
            }

            if (DisableMaximize)
            {
                remStyle |= NativeConstants.WS_MAXIMIZEBOX;
            }
            else
            {
                addStyle |= NativeConstants.WS_MAXIMIZEBOX;
            }

            if (DisableSystemMenu)
            {
                remStyle |= NativeConstants.WS_SYSMENU;
            }
            else
            {
                addStyle |= NativeConstants.WS_SYSMENU;
            }

            this.SetWindowStyle(addStyle, remStyle);
        }

        /// <summary>
        /// Applies the hide-icon and hide-caption flags to the themed title bar. The mask always
        /// covers both flags, so clearing a property restores that item. When the app is not
        /// themed, options stay 0 and both items are drawn.
        /// </summary>
        protected internal void UpdateIconAndCaptionVisibility()
        {
            Debug.Assert(WinVersion.IsVistaOrNewer);

            nint hWnd = _windowHandle;
            if (hWnd == IntPtr.Zero) return;

            uint options = 0;
            //-- Only effects top-level windows at the moment --
            if (UxTheme.IsAppThemed)
            {
                //-- Hide icon --
                if (HideCaptionIcon)
                {
                    // WTNCA_NODRAWICON
                    options |= NativeConstants.WTNCA_NODRAWICON;
                }

                //-- Hide text --
                if (HideCaptionText)
                {
                    // WTNCA_NODRAWCAPTION
                    options |= NativeConstants.WTNCA_NODRAWCAPTION;
                }
            }

            // The first argument is the set of flags to turn on, and the second is the mask of
            // flags this call controls.
            WTA_OPTIONS paramWTA_OPTIONS = new WTA_OPTIONS(options, NativeConstants.WTNCA_NODRAWICON | NativeConstants.WTNCA_NODRAWCAPTION);
            UxTheme.SetWindowThemeAttribute(hWnd, WTA.NONCLIENT, ref paramWTA_OPTIONS, (uint)Marshal.SizeOf(typeof(WTA_OPTIONS)));
        }

        protected internal void UpdateThemeRenderingState()
        {
            this.ThemeRenderingState = GetThemeRenderingState();
        }

        protected internal static ThemeRenderingState GetThemeRenderingState()
        {
            // Combines whether the app is themed with whether DWM composition is active.
            return ThemeChangedEventArgs.GetThemeRenderingState(
                UxTheme.IsAppThemed,
                UxTheme.IsCompositionActive);
        }

        /// <summary>
        /// Works in logical coordinates relative to the window, using its current ActualWidth and
        /// ActualHeight as the outer bounds.
        /// </summary>
        protected internal HitTestValue GetBorderFromPoint(
            Point localCoordinate, Thickness borderThickness,
            double? cornerSize = null, HitTestValue? fallbackValue = null)
        {
            return HitTestValueHelpers.GetBorderFromPoint(localCoordinate,
                borderThickness, this.ActualWidth, this.ActualHeight,
                cornerSize, fallbackValue);
        }

        protected internal IntPtr FilterResizableBorder(IntPtr result)
        {
            // Takes the hit-test value from the low 32 bits of the pointer and wraps the filtered
            // value back into an IntPtr.
            return new IntPtr(
                (int)FilterResizableBorder((HitTestValue)result.ToInt32()));
        }

        protected internal HitTestValue FilterResizableBorder(HitTestValue hitTestValue)
        {
            return hitTestValue.FilterResizableBorder(
                IsVerticalResizeDisabled, IsHorizontalResizeDisabled);
        }

        #endregion Wndproc Helper Overrides

        #region AutomationPeer

        /// <summary>
        /// The peer is created on the first request and reused afterwards.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Dirty Hack until a better solution is found - only search informations
            if (_automationPeer == null)
            {
                _automationPeer = new DummyFrameworkElementAutomationPeer(this, "TorriRix Custom Window");
            }
            return _automationPeer;
        }

        #endregion AutomationPeer

        #region DropShadow / Aero Frame

        /// <summary>
        /// Enables DWM non-client rendering, then extends the frame into the client area, which
        /// gives the window a shadow. The flag records whether the extension succeeded, so a
        /// failure can be retried by a later call.
        /// </summary>
        protected internal void SetDropShadow()
        {
            if (Dwm.IsCompositionSupported && !_isDropShadowForced && this.WindowHandle != IntPtr.Zero)
            {
                int renderingPolicy = (int)Dwm.DwmNCRP.ENABLED;
                Dwm.SetWindowAttribute(this.WindowHandle, Dwm.WA.NCRENDERING_POLICY,
                    ref renderingPolicy, sizeof(int));

                _isDropShadowForced = DwmHelpers.TryExtendFrameIntoClientArea(this.WindowHandle);
            }
        }

        protected internal void RemoveDropShadow()
        {
            if (Dwm.IsCompositionSupported && _isDropShadowForced && this.WindowHandle != IntPtr.Zero)
            {
                int renderingPolicy = (int)Dwm.DwmNCRP.DISABLED;
                Dwm.SetWindowAttribute(this.WindowHandle, Dwm.WA.NCRENDERING_POLICY,
                    ref renderingPolicy, sizeof(int));

                // The flag stays true when removal fails, so a later call can try again.
                _isDropShadowForced = !DwmHelpers.TryRemoveFrameFromClientArea(this.WindowHandle);
            }
        }

        #endregion DropShadow / Aero Frame

        #region Positioning

        /// <summary>
        /// Returns the restored bounds in device pixels. With a handle, it uses WINDOWPLACEMENT's
        /// rcNormalPosition. Without one, or if that call throws, it uses RestoreBounds, or the
        /// current rectangle when the window is in normal state, converted with PixelConverter.
        /// </summary>
        protected Rect GetNormalStateBoundsInPhysicalUnits()
        {
            var handle = this.WindowHandle;
            if (handle != IntPtr.Zero)
            {
                try
                {
                    WINDOWPLACEMENT windowPlacement = NativeMethods.GetWindowPlacement(handle);
                    return windowPlacement.rcNormalPosition.ToRect();
                }
                catch
                {
                    //-- Fail, returning default rect --
                }
            }

            Rect rect = this.RestoreBounds; //last value set
            if (this.WindowState == WindowState.Normal)
            {
                rect = this.GetWindowActualRect();
            }
            return PixelConverter.ToDevice(rect);
        }

        protected void SetBoundsInPhysicalUnits(Rect physicalBounds)
        {
            var handle = this.WindowHandle;
            if (handle != IntPtr.Zero)
            {
                try
                {
                    // The int casts truncate, so an X of 100.9 becomes 100. NOOWNERZORDER and
                    // NOACTIVATE keep owner windows and focus as they are.
                    NativeMethods.SetWindowPos(handle, HWND.TOP,
                        (int)physicalBounds.X, (int)physicalBounds.Y,
                        (int)physicalBounds.Width, (int)physicalBounds.Height,
                        (int)(SWP.NOZORDER | SWP.NOACTIVATE | SWP.NOOWNERZORDER));
                    return;
                }
                catch
                {
                    //-- Fail, try default behavior --
                }
            }

            //-- This is the default "special" handling provided by the `Window` class --
            Rect rect = PixelConverter.ToLogical(physicalBounds);
            this.Left = rect.Left;
            this.Top = rect.Top;
            this.Width = rect.Width;
            this.Height = rect.Height;
        }

        protected void SetPositionInPhysicalUnits(Point physicalLocation)
        {
            var handle = this.WindowHandle;
            if (handle != IntPtr.Zero)
            {
                try
                {
                    NativeMethods.SetWindowPos(handle, HWND.TOP,
                        (int)physicalLocation.X, (int)physicalLocation.Y, 0, 0,
                        (int)(SWP.NOSIZE | SWP.NOZORDER | SWP.NOACTIVATE | SWP.NOOWNERZORDER));
                    return;
                }
                catch
                {
                    //-- Fail, try default behavior --
                }
            }

            //-- This is the default "special" handling provided by the `Window` class --
            Point point = PixelConverter.ToLogical(physicalLocation);
            this.Left = point.X;
            this.Top = point.Y;
        }

        protected void SetSizeInPhysicalUnits(Size physicalSize)
        {
            var handle = this.WindowHandle;
            if (handle != IntPtr.Zero)
            {
                try
                {
                    // Math.Round uses round-half-to-even, so 799.5 becomes 800 and 800.5 also
                    // becomes 800.
                    NativeMethods.SetWindowPos(handle, HWND.TOP, 0, 0,
                        (int)Math.Round(physicalSize.Width), (int)Math.Round(physicalSize.Height),
                        (int)(SWP.NOZORDER | SWP.NOACTIVATE | SWP.NOOWNERZORDER));
                    return;
                }
                catch
                {
                    //-- Fail, try default behavior --
                }
            }

            //-- This is the default "special" handling provided by the `Window` class --
            Size size = PixelConverter.ToLogical(physicalSize);
            this.Width = size.Width;
            this.Height = size.Height;
        }

        #endregion Positioning

        #region FixBackgroundFlashingUnderWindows7

        /// <summary>
        /// Polls DWM for composition timing on this window. Each failed attempt uses up one retry
        /// and requeues itself at Background priority. It stops once timing data appears, once the
        /// retries run out, or once Windows 7 composition is not available.
        /// </summary>
        private void FixBlackGlassWorker()
        {
            if (WinVersion.IsWindows7OrNewer && Dwm.IsCompositionEnabled)
            {
                if (_blackGlassFixAttemptCount > 0)
                {
                    --_blackGlassFixAttemptCount;
                    bool attemptHasCompositionStarted = false;
                    try
                    {
                        // Any exception counts as composition not having started yet, so the
                        // worker retries instead of failing.
                        attemptHasCompositionStarted = (Dwm.GetCompositionTimingInfo(_windowHandle) != null);
                    }
                    catch (Exception)
                    {
                    }
                    if (attemptHasCompositionStarted)
                    {
                        _blackGlassFixAttemptCount = 0;
                    }
                    else
                    {
                        //-- Run this process again in a while--
                        this.Dispatcher.BeginInvoke(new System.Action(this.FixBlackGlassWorker),
                            DispatcherPriority.Background);
                    }
                }
            }
            else
            {
                _blackGlassFixAttemptCount = 0;
            }
        }

        /// <summary>
        /// A null attemptCount means 3 attempts. Zero or a negative count does nothing and returns
        /// false. The first attempt runs at once, inside this call.
        /// </summary>
        protected internal bool FixBackgroundFlashingUnderWindows7(int? attemptCount = null)
        {
            if (attemptCount == null || attemptCount.Value > 0)
            {
                _blackGlassFixAttemptCount = attemptCount ?? 3;
                this.FixBlackGlassWorker();
                return true;
            }
            return false;
        }

        #endregion FixBackgroundFlashingUnderWindows7

        #region Template Helpers

        /// <summary>
        /// Replaces currentRef with the named template child, or with null when it is missing or of
        /// another type. prevValueAction runs on the old value, even when it is the same object, so
        /// callers can detach from it. Returns whether a child was found.
        /// </summary>
        protected bool GetTemplateChild<T>(string childName, ref T currentRef,
            Action<T>? prevValueAction = null) where T : DependencyObject
        {
            T? prevRef = currentRef;
            currentRef = base.GetTemplateChild(childName) as T;
            if (prevRef != null && prevValueAction != null)
            {
                prevValueAction(prevRef);
            }
            return (currentRef != null);
        }

        #endregion Template Helpers

        #endregion Protected Methods

        #region Overrides

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _rootElement = GetTemplateChild("PART_RootElement") as UIElement;
        }
        #endregion Overrides

        #region Generic Event Impl

        /// <summary>
        /// The activate argument is true here, so the frame refresh does not add NOACTIVATE while
        /// the window is becoming active.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            //-- Force WM_NCPAINT to fire to fix unthemed title bar --
            InvalidateNCMeasure(true);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            // Use to fix the black title bar when the window is maximized and you switch windows or desktop

            this.Dispatcher.BeginInvoke(new Action<bool>(InvalidateNCMeasure), DispatcherPriority.Background, false);
        }

        protected virtual void OnApplicationActivated()
        {
            ApplicationActivated?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnApplicationDeactivated()
        {
            ApplicationDeactivated?.Invoke(this, EventArgs.Empty);
        }

        #endregion Generic Event Impl

        #region Source/Message Pump

        /// <summary>
        /// Runs after the theme, caption, system buttons and system menu have been set up, but
        /// before the message hook is attached. Enabling the DWM rendering policy here only happens
        /// when SuppressNCArea is on.
        /// </summary>
        protected virtual void OnSourceInitialized(IntPtr windowHandle, HwndSource hwndSource)
        {
            if (SuppressNCArea)
            {
                //-- Fixes some issues with window size --
                if (windowHandle != IntPtr.Zero && Dwm.IsCompositionSupported)
                {
                    var renderingPolicy = (int)Dwm.DwmNCRP.ENABLED;
                    Dwm.SetWindowAttribute(windowHandle, Dwm.WA.NCRENDERING_POLICY,
                        ref renderingPolicy, sizeof(int));

                    //-- Some how this makes it work better --
                    UpdateDropShadow();
                }
            }
        }

        /// <summary>
        /// Sealed so the setup order cannot be changed: capture the handle, sync theme, caption,
        /// buttons and menu, let derived classes run, attach the hook, then force a frame
        /// recalculation that goes through the new hook. Design mode returns before any native
        /// work.
        /// </summary>
        protected sealed override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            if (InitializeHwndSource())
            {
                UpdateThemeRenderingState();
                UpdateIconAndCaptionVisibility();
                UpdateSystemButtonEnablement();
                UpdateSystemMenu(this.WindowState);

                OnSourceInitialized(_windowHandle, _hwndSource);

                //-- Set message filter --
                InvalidateMessageHook();
                InvalidateNCMeasure();
            }
        }

        protected virtual void OnBorderBrushChanged(Brush? oldValue, Brush? newValue)
        {
            if (SuppressNCArea)
            {
                this.InvalidateNCMeasure();
            }
        }

        private static void OnBorderBrushPropertyChanged(object obj, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            ((WindowEx)obj).OnBorderBrushChanged((Brush?)e.OldValue, (Brush?)e.NewValue);
        }

        /// <summary>
        /// Does not call the base handler. Unhandled left presses start DragMove only when
        /// drag-anywhere is on; otherwise nothing happens here.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!e.Handled && IsDragAnywhereEnabled)
            {
                e.Handled = true;
                DragMove();
            }
        }

        /// <summary>
        /// IsMinimizable reads the live WS_MINIMIZEBOX bit, so a cleared style bit blocks
        /// minimizing from a custom caption button.
        /// </summary>
        public void HandleCaptionMinimizeButtonClick(object sender, RoutedEventArgs e)
        {
            if (IsMinimizable)
            {
                WindowState = WindowState.Minimized;
            }
        }

        public void HandleCaptionMaximizeButtonClick(object sender, RoutedEventArgs e)
        {
            WindowState state = WindowState;
            if (state == WindowState.Maximized)
            {
                //-- Special Restore Code --
                NativeMethods.PostMessage(_windowHandle, (int)WM.SYSCOMMAND, new IntPtr((int)SC.RESTORE), IntPtr.Zero);
            }
            else if (IsMaximizable)
            {
                //-- Special Maximize Code --
                NativeMethods.PostMessage(_windowHandle, (int)WM.SYSCOMMAND, new IntPtr((int)SC.MAXIMIZE), IntPtr.Zero);
            }
        }

        public void HandleCaptionCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Lets any element inside a window close that window without holding a reference to it.
        /// Senders that are not dependency objects, or that are not in a window, are ignored.
        /// </summary>
        private static void DefaultHandleCaptionCloseButtonClickFunc(object sender, RoutedEventArgs e)
        {
            DependencyObject depObj = sender as DependencyObject;
            if (depObj != null)
            {
                Window? window = Window.GetWindow(depObj);
                if (window != null)
                {
                    window.Close();
                }
            }
        }

        public static RoutedEventHandler DefaultHandleCaptionCloseButtonClick
        {
            get { return DefaultHandleCaptionCloseButtonClickFunc; }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Removes the hook when the window closes. This does nothing if the hook was never
            // attached or the source has already gone.
            TryDettachMessageHook();
        }

        protected virtual void OnHideCaptionIconChanged(bool newValue)
        {

        }
        private void OnHideCaptionIconChangedInternal(bool newValue)
        {
            UpdateIconAndCaptionVisibility();
            OnHideCaptionIconChanged(newValue);
        }

        protected virtual void OnHideCaptionTextChanged(bool newValue)
        {

        }
        private void OnHideCaptionTextChangedInternal(bool newValue)
        {
            UpdateIconAndCaptionVisibility();
            OnHideCaptionTextChanged(newValue);
        }

        protected virtual void OnDisableMinimizeChanged(bool newValue)
        {

        }
        private void OnDisableMinimizeChangedInternal(bool newValue)
        {
            // !newValue sets the bit when minimizing is re-enabled. The menu is refreshed only if
            // the native style actually changed, which requires a handle.
            if (this.SetWindowStyle(NativeConstants.WS_MINIMIZEBOX, !newValue))
            {
                UpdateSystemMenu(this.WindowState);
            }
            OnDisableMinimizeChanged(newValue);
        }

        protected virtual void OnDisableMaximizeChanged(bool newValue)
        {

        }
        private void OnDisableMaximizeChangedInternal(bool newValue)
        {
            if (this.SetWindowStyle(NativeConstants.WS_MAXIMIZEBOX, !newValue))
            {
                UpdateSystemMenu(this.WindowState);
            }
            OnDisableMaximizeChanged(newValue);
        }

        protected virtual void OnDisableSystemMenuChanged(bool newValue)
        {

        }
        private void OnDisableSystemMenuChangedInternal(bool newValue)
        {
            // Only the style bit changes here, with no system-menu refresh.
            this.SetWindowStyle(NativeConstants.WS_SYSMENU, !newValue);
            OnDisableSystemMenuChanged(newValue);
        }

        protected virtual void OnIsVerticalResizeDisabledChanged(bool newValue)
        {
            if (SuppressNCArea)
            {
                // WS_SIZEBOX stays set only while both axes are resizable. For example, disabling
                // vertical resize clears it even if horizontal resize is still allowed.
                this.SetWindowStyle(NativeConstants.WS_SIZEBOX, !newValue && !IsHorizontalResizeDisabled);
                UpdateDropShadow();
            }
        }
        private void OnIsVerticalResizeDisabledChangedInternal(bool newValue)
        {
            // The hook is re-evaluated first, so the following frame recalculation and menu update
            // go through it when it is needed.
            InvalidateMessageHook();
            InvalidateNCMeasure();
            UpdateSystemMenu();
            OnIsVerticalResizeDisabledChanged(newValue);
        }

        protected virtual void OnIsHorizontalResizeDisabledChanged(bool newValue)
        {
            if (SuppressNCArea)
            {
                this.SetWindowStyle(NativeConstants.WS_SIZEBOX, !newValue && !IsVerticalResizeDisabled);
                UpdateDropShadow();
            }
        }
        private void OnIsHorizontalResizeDisabledChangedInternal(bool newValue)
        {
            InvalidateMessageHook();
            InvalidateNCMeasure();
            UpdateSystemMenu();
            OnIsHorizontalResizeDisabledChanged(newValue);
        }

        protected virtual void OnSuppressNCAreaChanged(bool newValue)
        {

        }
        private void OnSuppressNCAreaChangedInternal(bool newValue)
        {
            // Order: hook first, then the derived handler, then the frame recalculation, so
            // WM_NCCALCSIZE reaches the updated hook and the new setting.
            InvalidateMessageHook();
            OnSuppressNCAreaChanged(newValue);
            InvalidateNCMeasure();
        }

        protected virtual void OnThemeRenderingStateChanged(ThemeRenderingState oldState, ThemeRenderingState newState)
        {

        }
        private void OnThemeRenderingStateChangedInternal(ThemeRenderingState oldState, ThemeRenderingState newState)
        {
            OnThemeRenderingStateChanged(oldState, newState);
        }

        protected virtual void OnCurrentMouseAreaChanged(HitTestValue oldValue, HitTestValue newValue)
        {

        }
        private void OnCurrentMouseAreaChangedInternal(HitTestValue oldValue, HitTestValue newValue)
        {
            OnCurrentMouseAreaChanged(oldValue, newValue);
        }

        #region Loaded Event
        private bool _passedInitialLoad;

        protected bool PassedInitialLoad
        {
            get { return _passedInitialLoad; }
            private set { _passedInitialLoad = value; }
        }

        protected virtual void OnLoaded(bool firstLoad)
        {
            //-- Do Nothing Yet --
        }

        /// <summary>
        /// The flag is set in finally, so firstLoad is true exactly once even if the override
        /// throws.
        /// </summary>
        private void OnLoaded()
        {
            try
            {
                OnLoaded(firstLoad: !_passedInitialLoad);
            }
            finally
            {
                _passedInitialLoad = true;
            }
        }

        private static void OnLoadedEvent(object sender, RoutedEventArgs e)
        {
            WindowEx window = sender as WindowEx;
            if (window != null)
            {
                window.OnLoaded();
            }
        }

        #endregion Loaded Event

        #region ThemeChanged Event

        protected virtual void OnThemeChanged(ThemeChangedEventArgs args)
        {
            //-- Do Nothing Yet --
        }

        private static void OnThemeChangedEvent(object sender, ThemeChangedEventArgs e)
        {
            WindowEx window = sender as WindowEx;
            if (window != null)
            {
                window.OnThemeChanged(e);
            }
        }

        #endregion ThemeChanged Event

        #region NCHitTest Event

        protected virtual void OnNCHitTest(HitTestEventArgs e)
        {
            //-- Do Nothing Yet --
        }

        private static void OnNCHitTestEvent(object sender, HitTestEventArgs e)
        {
            WindowEx window = sender as WindowEx;
            if (window != null)
            {
                window.OnNCHitTest(e);
            }
        }

        #endregion NCHitTest Event

        #region PreviewNCHitTest Event

        /// <summary>
        /// Asks the root element for a hit result. When it returns one, the event is marked
        /// handled. Border results are kept only while the window is resizable; otherwise they
        /// become plain Border, which keeps them from resizing.
        /// </summary>
        protected virtual void OnPreviewNCHitTest(HitTestEventArgs e)
        {
            NonClientHitTestHandler? contentIHitTest = _rootElement as NonClientHitTestHandler;
            if (contentIHitTest != null)
            {
                HitTestValue? htResult = contentIHitTest.HitTest(e);
                if (htResult != null)
                {
                    //-- Restore default borders when needed --
                    e.Handled = true;
                    if (NativeHitTestValueHelpers.IsBorder(htResult.Value))
                    {
                        e.HitTestResult = IsResizable ? htResult.Value : HitTestValue.Border;
                    }
                    else
                    {
                        e.HitTestResult = htResult.Value;
                    }
                }
            }
        }

        private static void OnPreviewNCHitTestEvent(object sender, HitTestEventArgs e)
        {
            WindowEx window = sender as WindowEx;
            if (window != null)
            {
                window.OnPreviewNCHitTest(e);
            }
        }

        #endregion PreviewNCHitTest Event

        protected virtual void OnWindowStyleChanged(Window sender, WindowStyle oldValue, WindowStyle newValue)
        {
        }

        /// <summary>
        /// ResizeMode changes affect IsResizable, so the drop shadow is reapplied or removed to
        /// match.
        /// </summary>
        protected virtual void OnResizeModeChanged(Window sender, ResizeMode oldValue, ResizeMode newValue)
        {
            UpdateDropShadow();
        }

        protected virtual void OnWindowStateChanged(Window sender, WindowState oldValue, WindowState newValue)
        {
        }

        #endregion Generic Event Impl

        #region Message Hook Impl

        private const string HwndSourceAcquireFailed = "Failed to acquire HwndSource in WindowEx SourceInitialized.";

        /// <summary>
        /// Runs once. It captures the handle and its HwndSource and subscribes to the source's
        /// disposal. On failure it traces an error and returns false, and OnSourceInitialized then
        /// skips all native setup.
        /// </summary>
        private bool InitializeHwndSource()
        {
            if (_hwndSource == null)
            {
                _windowHandle = new WindowInteropHelper(this).Handle;
                _hwndSource = HwndSource.FromHwnd(_windowHandle);
                if (_hwndSource == null)
                {
                    TraceExt.TraceError(HwndSourceAcquireFailed);
                    return false;
                }
                _hwndSource.Disposed += OnHwndSourceDisposed;
            }
            return true;
        }

        /// <summary>
        /// Disposal of the tracked source clears both the handle and the source, which sends native
        /// helpers down their no-handle paths. Any other source that raises this only gets
        /// unsubscribed.
        /// </summary>
        private void OnHwndSourceDisposed(object? sender, EventArgs e)
        {
            if (sender == _hwndSource)
            {
                _hwndSource.Disposed -= OnHwndSourceDisposed;
                _windowHandle = IntPtr.Zero;
                _hwndSource = null;
            }
            else
            {
                PatternMatching.AsIf<HwndSource>(sender, hwndSource => hwndSource.Disposed -= OnHwndSourceDisposed);
            }
        }

        /// <summary>
        /// Derived classes can override this to keep the hook for their own messages. The base only
        /// needs it for SuppressNCArea or a disabled resize axis.
        /// </summary>
        protected virtual bool NeedsMessageHook()
        {
            return SuppressNCArea || IsVerticalResizeDisabled || IsHorizontalResizeDisabled;
        }

        /// <summary>
        /// Before the source exists, attaching fails and this returns false. The change callbacks
        /// that call this then rely on OnSourceInitialized to attach the hook later.
        /// </summary>
        protected bool InvalidateMessageHook()
        {
            if (NeedsMessageHook())
            {
                TryAttachMessageHook();
            }
            else if (_msgHooked)
            {
                TryDettachMessageHook();
            }
            return _msgHooked;
        }

        private bool TryAttachMessageHook()
        {
            if (_hwndSource != null)
            {
                if (!_msgHooked)
                {
                    _hwndSource.AddHook(OnMessage);
                    _msgHooked = true;
                }
                return true;
            }
            return false;
        }

        private bool TryDettachMessageHook()
        {
            if (_msgHooked && _hwndSource != null)
            {
                _hwndSource.RemoveHook(OnMessage);
                _msgHooked = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dispatches each message to its handler. handled starts false, so unlisted messages and
        /// handlers that return false fall through to WPF and Windows, and result only matters when
        /// handled is true.
        /// </summary>
        protected virtual IntPtr OnMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            IntPtr result = IntPtr.Zero;

            switch (msg)
            {
                case (int)WM.ACTIVATEAPP:
                    // A zero wParam means a window of another application is being activated.
                    if (wParam.ToInt32() == 0)
                    {
                        OnApplicationDeactivated();
                    }
                    else
                    {
                        OnApplicationActivated();
                    }
                    break;
                case (int)WM.THEMECHANGED:
                case (int)WM.DWMCOMPOSITIONCHANGED:
                    HandleThemeChangedMessage();
                    break;
                case (int)WM.SETTEXT:
                case (int)WM.SETICON:
                    handled = HandleSetTextOrIconMessage(hWnd, msg, wParam, lParam, ref result);
                    break;
                case (int)WM.GETMINMAXINFO:
                    handled = HandleGetMinMaxInfoMessageInternal(hWnd, wParam, lParam, ref result);
                    break;
                case (int)WM.SIZE:
                    // For WM_SIZE, wParam holds the sizing type and lParam holds the new client
                    // width and height.
                    handled = HandleSizeMessage(hWnd, wParam.ToInt32(), lParam.SizeFromLParam(), lParam, ref result);
                    break;
                case (int)WM.WINDOWPOSCHANGED:
                    handled = HandleWindowPosChangedMessage(hWnd, wParam, lParam, ref result);
                    break;
                case (int)WM.ENTERSIZEMOVE:
                    IsSizingOrMoving = true;
                    break;
                case (int)WM.EXITSIZEMOVE:
                    IsSizingOrMoving = false;
                    break;
                case (int)WM.SYSCOMMAND:
                    // The low four bits of a WM_SYSCOMMAND wParam are used internally by Windows,
                    // so they are masked off before comparing against SC values.
                    handled = HandleSysCommandMessage(hWnd, (SC)(wParam.ToInt32() & 0xFFF0),
                        lParam, lParam.PointFromLParam(), ref result);
                    break;
                case (int)WM.MOUSELEAVE:
                case (int)WM.NCMOUSELEAVE:
                    UpdateCurrentMouseArea();
                    break;

                #region NC Window Messages

                case (int)WM.NCACTIVATE:
                    handled = HandleNCActivateMessage(hWnd, wParam, lParam, ref result);
                    break;
                case (int)WM.NCCALCSIZE:
                    handled = HandleNCCalcSizeMessage(hWnd, wParam, lParam, ref result);
                    break;
                case (int)WM.NCHITTEST:
                    handled = HandleNCHitTestMessage(hWnd, wParam, lParam, lParam.PointFromLParam(), ref result);
                    break;
                case (int)WM.NCPAINT:
                    handled = HandleNCPaintMessage(hWnd, wParam, lParam, ref result);
                    break;
                case (int)WM.NCLBUTTONDOWN:
                case (int)WM.NCMBUTTONDOWN:
                case (int)WM.NCRBUTTONDOWN:
                case (int)WM.NCXBUTTONDOWN:
                    // For non-client button messages, the low word of wParam is the hit-test code
                    // where the press happened. lParam holds its screen position.
                    handled = HandleNCMouseDownMessage(hWnd, wParam, lParam, WMHelpers.GetMouseButton(msg, wParam), (HitTestValue)(wParam.ToInt32() & 0xFFFF),
                        lParam.PointFromLParam(), ref result);
                    break;
                case (int)WM.NCLBUTTONUP:
                case (int)WM.NCMBUTTONUP:
                case (int)WM.NCRBUTTONUP:
                case (int)WM.NCXBUTTONUP:
                    handled = HandleNCMouseUpMessage(hWnd, wParam, lParam, WMHelpers.GetMouseButton(msg, wParam), (HitTestValue)(wParam.ToInt32() & 0xFFFF),
                        lParam.PointFromLParam(), ref result);
                    break;

                    #endregion NC Window Messages
            }
            return result;
        }
        #endregion Message Hook Impl

        #region Protected Methods

        /// <summary>
        /// Refreshes the composition and theme snapshots and the caption visibility, then raises
        /// ThemeChanged with the same args.
        /// </summary>
        protected internal void HandleThemeChangedMessage()
        {
            ThemeChangedEventArgs args = new ThemeChangedEventArgs(this);

            IsCompositionEnabled = args.IsCompositionEnabled;
            this.ThemeRenderingState = args.ThemeRenderingState;

            UpdateIconAndCaptionVisibility();

            //-- Do not pass ThemeChanged up to derived classes, because WindowEx internal event
            // handlers should all be assigned as "instance handlers" NOT as "class level handlers"
            // Instead of this method, or extending this method, use the ThemeChanged Event --
            this.RaiseEvent(args);
        }

        protected virtual bool HandleSetTextOrIconMessage(IntPtr handle, int msg, IntPtr wParam, IntPtr lParam, ref IntPtr result)
        {
            return false;
        }

        #endregion Protected Methods

        #region Static Methods

        /// <summary>
        /// Prefers the rectangle carried in a WINDOWPOS packet when its flags lack NOSIZE.
        /// Otherwise it queries Windows, except when both states are given and equal, in which case
        /// it returns false without querying.
        /// </summary>
        internal static bool GetWindowRect(
            nint handle, WINDOWPOS? wndPos, out RECT windowRect,
            WindowState? currentState = null, WindowState? previousState = null)
        {
            windowRect = new RECT();
            if (wndPos != null && (wndPos.Value.flags & (int)SWP.NOSIZE) == 0)
            {
                //-- I've seen a lot of odd issues while grabbing the actual window rect
                //from Windows.  Appears to be a timing issue.  Lets just grab the
                //data from the packet for now. --
                //-- Is it possible? NOSIZE is not set, so size info should be available in
                //this packet! --

                WINDOWPOS packet = wndPos.Value;
                // For example, x 10, y 20, cx 300, cy 200 gives the rectangle (10,20)-(310,220).
                windowRect = new RECT(packet.x, packet.y, packet.x + packet.cx, packet.y + packet.cy);
                return true;
            }
            else if (!(previousState != null && currentState != null && previousState.Value == currentState.Value)
                && NativeMethods.GetWindowRect(handle, ref windowRect))
            {
                return true;
            }
            return false;
        }
        #endregion Static Methods

        #region Style Helpers

        #region WindowStyle-PaddedBorder-Handling

        /// <summary>
        /// Maps WINDOWPLACEMENT.showCmd to a WPF state. A zero handle, or any show command other
        /// than maximized or minimized, gives Normal.
        /// </summary>
        protected internal static WindowState GetHwndState(IntPtr handle)
        {
            WindowState state = WindowState.Normal;
            if (handle != IntPtr.Zero)
            {
                WINDOWPLACEMENT windowPlacement = NativeMethods.GetWindowPlacement(handle);
                if (windowPlacement.showCmd == SW.SHOWMAXIMIZED)
                {
                    state = WindowState.Maximized;
                }
                else if (windowPlacement.showCmd == SW.SHOWMINIMIZED)
                {
                    state = WindowState.Minimized;
                }
            }
            return state;
        }

        protected internal static Size GetBorderSize(
            WindowStyle style, WindowState state, ResizeMode resizeMode)
        {
            Size systemSize;
            return GetBorderSize(style, state, resizeMode, out systemSize);
        }

        /// <summary>
        /// Returns the border thickness used for this style, state and resize mode. systemSize
        /// reports the matching system frame size, or the fixed or zero size when one of those
        /// applies.
        /// </summary>
        protected internal static Size GetBorderSize(
            WindowStyle style, WindowState state, ResizeMode resizeMode, out Size systemSize)
        {
            systemSize = new Size(
                SystemParameters.ResizeFrameVerticalBorderWidth,
                SystemParameters.ResizeFrameHorizontalBorderHeight);

            // Caps the border at one more than the drag threshold. For example, a drag distance of
            // 4 and a frame width of 8 gives 5.
            double minimumX = Math.Min(SystemParameters.MinimumHorizontalDragDistance + 1, systemSize.Width);
            double minimumY = Math.Min(SystemParameters.MinimumVerticalDragDistance + 1, systemSize.Height);

            switch (style)
            {
                case WindowStyle.ThreeDBorderWindow:
                case WindowStyle.SingleBorderWindow:
                    {
                        //-- @1px border and normal resizing--
                        if (state == WindowState.Maximized)
                        {
                            return systemSize;
                        }

                        //-- Default border thickness --
                        if (resizeMode == ResizeMode.CanResize)
                        {
                            return new Size(minimumX, minimumY);
                        }

                        //-- Fixed border thickness --
                        return systemSize = new Size(
                            SystemParameters.FixedFrameVerticalBorderWidth,
                            SystemParameters.FixedFrameHorizontalBorderHeight);
                    }

                case WindowStyle.ToolWindow:
                    {
                        //-- Default border thickness --
                        if (resizeMode == ResizeMode.CanResize)
                        {
                            return new Size(minimumX, minimumY);
                        }

                        //-- Fixed border thickness --
                        return systemSize = new Size(
                            SystemParameters.FixedFrameVerticalBorderWidth,
                            SystemParameters.FixedFrameHorizontalBorderHeight);
                    }

                case WindowStyle.None:
                default:
                    {
                        //-- @1px border and normal resizing --
                        if (state == WindowState.Maximized)
                        {
                            return systemSize = new Size(
                                SystemParameters.ResizeFrameVerticalBorderWidth - SystemParameters.Border,
                                SystemParameters.ResizeFrameHorizontalBorderHeight - SystemParameters.Border);
                        }

                        //-- Reduced border thickness --
                        if (resizeMode == ResizeMode.NoResize)
                        {
                            // A frameless window that cannot resize has no border, so both outputs
                            // become zero.
                            return systemSize = new Size(0, 0);
                        }

                        //-- Default border thickness --
                        return new Size(minimumX, minimumY);
                    }
            }
        }

        /// <summary>
        /// Clears the remove bits, then adds the set bits. For example, a style of 0110 with remove
        /// 0100 and set 0001 becomes 0011. It writes only when the result differs, and returns
        /// false with a zero handle or when nothing changes.
        /// </summary>
        protected internal static bool SetWindowStyle(IntPtr handle, int setStyle, int removeStyle)
        {
            //-- Set Style (if not blank) --
            if (handle != IntPtr.Zero)
            {
                int intWindowStyle = (NativeMethods.GetWindowLongPtr(handle, WindowLongParam.GWL_STYLE)).ToInt32();
                int intNewWindowsStyle = (intWindowStyle & ~removeStyle) | setStyle;
                if (intWindowStyle != intNewWindowsStyle)
                {
                    NativeMethods.SetWindowLongPtr(handle, WindowLongParam.GWL_STYLE,
                        new IntPtr(intNewWindowsStyle));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With a handle, returns only the masked style bits, so 0 means none of them are set.
        /// Without a handle, it returns defaultValue, or the style mask itself when none is given.
        /// </summary>
        protected internal static int GetWindowStyleState(IntPtr handle, int style, int? defaultValue = null)
        {
            if (handle != IntPtr.Zero)
            {
                int intWindowStyle = (NativeMethods.GetWindowLongPtr(handle, WindowLongParam.GWL_STYLE)).ToInt32();
                int result = (intWindowStyle & style);
                return result;
            }
            return defaultValue ?? style;
        }
        #endregion WindowStyle-PaddedBorder-Handling

        #endregion Style Helpers

        #region Dependency Properties

        /// <summary>
        /// One callback serves both caption flags. Wiring it to any other property throws.
        /// </summary>
        private static void OnTitleBarItemVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == HideCaptionIconProperty)
            {
                ((WindowEx)obj).OnHideCaptionIconChangedInternal((bool)e.NewValue);
            }
            else if (e.Property == HideCaptionTextProperty)
            {
                ((WindowEx)obj).OnHideCaptionTextChangedInternal((bool)e.NewValue);
            }
            else
            {
                throw new InvalidOperationException("Unknown Dependency property in change handler.");
            }
        }

        private static void OnSystemButtonDisabledPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DisableMinimizeProperty)
            {
                ((WindowEx)obj).OnDisableMinimizeChangedInternal((bool)e.NewValue);
            }
            else if (e.Property == DisableMaximizeProperty)
            {
                ((WindowEx)obj).OnDisableMaximizeChangedInternal((bool)e.NewValue);
            }
            else if (e.Property == DisableSystemMenuProperty)
            {
                ((WindowEx)obj).OnDisableSystemMenuChangedInternal((bool)e.NewValue);
            }
            else
            {
                throw new InvalidOperationException("Unknown Dependency property in change handler.");
            }
        }

        private static void OnResizeDisabledPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == IsVerticalResizeDisabledProperty)
            {
                ((WindowEx)obj).OnIsVerticalResizeDisabledChangedInternal((bool)e.NewValue);
            }
            else if (e.Property == IsHorizontalResizeDisabledProperty)
            {
                ((WindowEx)obj).OnIsHorizontalResizeDisabledChangedInternal((bool)e.NewValue);
            }
            else
            {
                throw new InvalidOperationException("Unknown Dependency property in change handler.");
            }
        }

        private static void OnSuppressNCAreaPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((WindowEx)obj).OnSuppressNCAreaChangedInternal((bool)e.NewValue);
        }

        /// <summary>
        /// Calls the virtual OnThemeRenderingStateChanged directly with the old and new states.
        /// </summary>
        private static void OnThemeRenderingStatePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((WindowEx)obj).OnThemeRenderingStateChanged((ThemeRenderingState)e.OldValue, (ThemeRenderingState)e.NewValue);
        }

        private static void OnCurrentMouseAreaPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ((WindowEx)obj).OnCurrentMouseAreaChangedInternal((HitTestValue)e.OldValue, (HitTestValue)e.NewValue);
        }
        #endregion Dependency Properties
    }
}
