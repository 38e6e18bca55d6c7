/*
 * A templated control that re-raises clicks of its template buttons named _back, _forward and
 * _home as bubbling routed events from itself. Right-button releases on back and forward raise
 * their own events. Three boolean properties, true by default, are mirrored onto the buttons'
 * IsEnabled. Values set before the template is applied are copied in OnApplyTemplate, and later
 * changes go through the property-changed callbacks. A template part that is missing or not a
 * Button raises no events and ignores its property.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public class NavigationButtons : Control
    {
        /// <summary>
        /// Registered with Bubble so handlers on any ancestor receive these events, with the inner
        /// button as Source.
        /// </summary>
        public static readonly RoutedEvent HomeClickedEvent =
            EventManager.RegisterRoutedEvent("HomeClicked",
                                             RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(NavigationButtons));
        public static readonly RoutedEvent BackClickedEvent =
            EventManager.RegisterRoutedEvent("BackClicked",
                                             RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(NavigationButtons));
        public static readonly RoutedEvent BackRightClickedEvent =
            EventManager.RegisterRoutedEvent("BackRightClicked",
                                             RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(NavigationButtons));
        public static readonly RoutedEvent ForwardClickedEvent =
            EventManager.RegisterRoutedEvent("ForwardClicked",
                                             RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(NavigationButtons));
        public static readonly RoutedEvent ForwardRightClickedEvent =
            EventManager.RegisterRoutedEvent("ForwardRightClicked",
                                             RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                             typeof(NavigationButtons));

        /// <summary>
        /// Assigned in the static constructor, which runs after the routed-event field initializers
        /// above.
        /// </summary>
        public static readonly DependencyProperty HomeEnabledProperty;
        public static readonly DependencyProperty BackEnabledProperty;
        public static readonly DependencyProperty ForwardEnabledProperty;

        /// <summary>
        /// Template parts; null until OnApplyTemplate runs or when the template lacks them.
        /// </summary>
        private Button _back;
        private Button _forward;
        private Button _home;

        static NavigationButtons()
        {
            HomeEnabledProperty = DependencyProperty.Register("HomeEnabled", typeof(bool),
                                                              typeof(NavigationButtons),
                                                              new FrameworkPropertyMetadata(true,
                                                               OnHomeEnabledChanged));

            BackEnabledProperty = DependencyProperty.Register("BackEnabled", typeof(bool),
                                                              typeof(NavigationButtons),
                                                              new FrameworkPropertyMetadata(true,
                                                               OnBackEnabledChanged));

            ForwardEnabledProperty = DependencyProperty.Register("ForwardEnabled", typeof(bool),
                                                                 typeof(NavigationButtons),
                                                                 new FrameworkPropertyMetadata(true,
                                                                  OnForwardEnabledChanged));

            // Makes the theme style keyed by this type supply the template that holds the three
            // buttons.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationButtons),
                                                     new FrameworkPropertyMetadata(
                                                         typeof(NavigationButtons)));
        }

        public bool HomeEnabled
        {
            get => (bool) GetValue(HomeEnabledProperty);
            set => SetValue(HomeEnabledProperty, value);
        }

        public bool ForwardEnabled
        {
            get => (bool) GetValue(ForwardEnabledProperty);
            set => SetValue(ForwardEnabledProperty, value);
        }

        public bool BackEnabled
        {
            get => (bool) GetValue(BackEnabledProperty);
            set => SetValue(BackEnabledProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Current property values are copied onto each found button, because the changed
            // callbacks only reach buttons that already exist.
            _back = GetTemplateChild("_back") as Button;

            if (null != _back)
            {
                _back.Click += (source, e) => ProxyEventHandler(_back, e, BackClickedEvent);
                // Right-clicks are taken from MouseRightButtonUp, since Click fires only for the
                // left button.
                _back.MouseRightButtonUp += (sender, e) => ProxyEventHandler(_back, e, BackRightClickedEvent);
                _back.IsEnabled = BackEnabled;
            }

            _forward = GetTemplateChild("_forward") as Button;

            if (null != _forward)
            {
                _forward.Click += (source, e) => ProxyEventHandler(_forward, e, ForwardClickedEvent);
                _forward.MouseRightButtonUp += (sender, e) => ProxyEventHandler(_forward, e, ForwardRightClickedEvent);
                _forward.IsEnabled = ForwardEnabled;
            }

            _home = GetTemplateChild("_home") as Button;

            if (null != _home)
            {
                _home.Click += (source, e) => ProxyEventHandler(_home, e, HomeClickedEvent);
                _home.IsEnabled = HomeEnabled;
            }
        }

        /// <summary>
        /// The proxy is raised only if the inner event is still unhandled, and its Handled flag is
        /// copied back, so a handler on the proxy also stops the original event.
        /// </summary>
        private void ProxyEventHandler(object source, RoutedEventArgs e, RoutedEvent raiseEvent)
        {
            if (!e.Handled)
            {
                var proxyEvent = new RoutedEventArgs(raiseEvent, source);
                RaiseEvent(proxyEvent);
                e.Handled = proxyEvent.Handled;
            }
        }

        /// <summary>
        /// Before the template is applied _home is null and the new value only stays in the
        /// property, to be copied later in OnApplyTemplate.
        /// </summary>
        private static void OnHomeEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var nb = sender as NavigationButtons;

            if (null != nb._home)
            {
                nb._home.IsEnabled = (bool) args.NewValue;
            }
        }

        private static void OnBackEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var nb = sender as NavigationButtons;

            if (null != nb._back)
            {
                nb._back.IsEnabled = (bool) args.NewValue;
            }
        }

        private static void OnForwardEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var nb = sender as NavigationButtons;

            if (null != nb._forward)
            {
                nb._forward.IsEnabled = (bool) args.NewValue;
            }
        }

        /// <summary>
        /// CLR wrapper so XAML and code can subscribe with normal event syntax; handlers go through
        /// the routed event system.
        /// </summary>
        public event RoutedEventHandler HomeClicked
        {
            add => AddHandler(HomeClickedEvent, value);
            remove => RemoveHandler(HomeClickedEvent, value);
        }

        public event RoutedEventHandler BackClicked
        {
            add => AddHandler(BackClickedEvent, value);
            remove => RemoveHandler(BackClickedEvent, value);
        }

        public event RoutedEventHandler BackRightClicked
        {
            add => AddHandler(BackRightClickedEvent, value);
            remove => RemoveHandler(BackRightClickedEvent, value);
        }

        public event RoutedEventHandler ForwardClicked
        {
            add => AddHandler(ForwardClickedEvent, value);
            remove => RemoveHandler(ForwardClickedEvent, value);
        }

        public event RoutedEventHandler ForwardRightClicked
        {
            add => AddHandler(ForwardRightClickedEvent, value);
            remove => RemoveHandler(ForwardRightClickedEvent, value);
        }
    }
}
