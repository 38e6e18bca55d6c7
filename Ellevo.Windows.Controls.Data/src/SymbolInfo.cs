using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    ///  A specialized user control that displays market symbol information, including its name, frequency, and options.
    /// </summary>
    [TemplatePart(Name = __symbolFrequencyButtonName, Type = typeof(ToggleButton))]
    public class SymbolInfo : Control
    {
        /// <summary>
        /// RoutedEvent that is raised when the SymbolFrequencyPopup is opened.
        /// </summary>
        public event RoutedEventHandler SymbolFrequencyPopupOpened
        {
            add { AddHandler(SymbolFrequencyPopupOpenedEvent, value); }
            remove { RemoveHandler(SymbolFrequencyPopupOpenedEvent, value); }
        }

        private const string __symbolFrequencyButtonName = "PART_SymbolFrequencyButton";

        #region [Dependency properties]

        /// <summary>
        /// The dependency property for the Symbol property.
        /// </summary>
        public static readonly DependencyProperty SymbolProperty;

        /// <summary>
        /// The dependency property for the read-only <see cref="NativeFrequency"/> property.
        /// </summary>
        public static readonly DependencyProperty NativeFrequencyProperty;

        /// <summary>
        /// The dependency property for the FrequencyPopup property.
        /// </summary>
        public static readonly DependencyProperty FrequencyPopupProperty;

        #endregion

        #region [Static variables]

        /// <summary>
        /// The dependency property key for the read-only <see cref="NativeFrequency"/> property.
        /// </summary>
        private static readonly DependencyPropertyKey __nativeFrequencyPropertyKey;

        /// <summary>
        /// The routed event for the <see cref="SymbolFrequencyPopupOpened"/> event.
        /// </summary>
        public static readonly RoutedEvent SymbolFrequencyPopupOpenedEvent;

        #endregion

        /// <summary>
        /// Defines the backing button element used for triggering the symbol frequency popup.
        /// </summary>
        private ToggleButton _symbolFrequencyButton;

        /// <summary>
        /// Defines the last used popup element to display symbol information.
        /// </summary>
        private Popup _lastPopup;

        static SymbolInfo()
        {
            SymbolFrequencyPopupOpenedEvent = EventManager.RegisterRoutedEvent("SymbolFrequencyPopupOpened", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SymbolInfo));

            default(PropertyHelper<SymbolInfo>)
                .RegisterReadOnly<VeldeliaSymbolFrequency>(
                    ref __nativeFrequencyPropertyKey,
                    ref NativeFrequencyProperty,
                    nameof(NativeFrequency)
                 )
                .Register<MarketSymbol>(
                    ref SymbolProperty,
                    nameof(Symbol),
                    new FrameworkPropertyMetadata(OnSymbolChanged)
                 )
                .Register<Popup>(
                    ref FrequencyPopupProperty,
                    nameof(FrequencyPopup)
                 );
        }

        /// <summary>
        /// This function enables us to use a custom template for our symbol name display element by retrieving the associated template element.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            SymbolFrequencyButton = GetTemplateChild(__symbolFrequencyButtonName) as ToggleButton;
        }

        /// <summary>
        /// Gets or sets the Popup element that displays the symbol's detailed information (such as frequency and options).
        /// </summary>
        public Popup FrequencyPopup
        {
            get { return (Popup)GetValue(FrequencyPopupProperty); }
            set { SetValue(FrequencyPopupProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ToggleButton that triggers the symbol frequency popup (Popup element).
        /// Ensures that event handlers are properly managed when switching buttons.
        /// </summary>
        private ToggleButton SymbolFrequencyButton
        {
            get { return _symbolFrequencyButton; }
            set
            {
                if (!Equals(_symbolFrequencyButton, value))
                {
                    if (_symbolFrequencyButton != null) // Detach the old button click event
                    {
                        _symbolFrequencyButton.Click -= OnSymbolFrequencyButtonClick;
                    }

                    _symbolFrequencyButton = value;

                    if (_symbolFrequencyButton != null) // Attach the new button click event
                    {
                        Binding arrowVisibilityBinding = new Binding
                        {
                            Source = this,
                            Path = new PropertyPath(FrequencyPopupProperty),
                            Mode = BindingMode.OneWay,
                            Converter = VisibilityConverters.CollapsedIfNull,
                            FallbackValue = VisibilityBoxes.Visible
                        };
                        _symbolFrequencyButton.SetBinding(StylingProperties.ArrowVisibilityProperty, arrowVisibilityBinding);

                        MultiBinding frequencyPopupCanOpenBinding = new MultiBinding { Converter = BooleanAndMultiConverter.Default };
                        frequencyPopupCanOpenBinding.Bindings.Add(new Binding(FrequencyPopupProperty.Name)
                        {
                            Source = this,
                            Mode = BindingMode.OneWay,
                            Converter = BooleanConverters.IsNonNull
                        });
                        frequencyPopupCanOpenBinding.Bindings.Add(new Binding(FrequencyPopupProperty.Name + "." + Popup.IsOpenProperty.Name)
                        {
                            Source = this,
                            Mode = BindingMode.OneWay,
                            Converter = BooleanConverters.Negation
                        });
                        _symbolFrequencyButton.SetBinding(IsHitTestVisibleProperty, frequencyPopupCanOpenBinding);

                        _symbolFrequencyButton.Click += OnSymbolFrequencyButtonClick;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the click event for the button that triggers the symbol frequency popup.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event data for the click event.</param>
        private void OnSymbolFrequencyButtonClick(object sender, RoutedEventArgs e)
        {
            if (FrequencyPopup != null)
            {
                FrequencyPopup.PlacementTarget = _symbolFrequencyButton;
                FrequencyPopup.DataContext = NativeFrequency;
                FrequencyPopup.IsOpen = true;
                _lastPopup = FrequencyPopup;
                FrequencyPopup.Closed += OnPopupClosed;
                OnSymbolFrequencyPopupOpened(this, EventArgs.Empty);
            }
        }

        private void OnPopupClosed(object sender, EventArgs e)
        {
            _symbolFrequencyButton.IsChecked = false;
            _lastPopup.Closed -= OnPopupClosed;
        }

        /// <summary>
        /// Fires the event that indicates that the symbol frequency popup has been opened.
        /// </summary>
        private void OnSymbolFrequencyPopupOpened(object sender, EventArgs e)
        {
            this.RaiseEvent(new RoutedEventArgs(SymbolFrequencyPopupOpenedEvent, this));
        }

        /// <summary>
        /// Gets or sets the market symbol.
        /// </summary>
        public MarketSymbol Symbol
        {
            get { return (MarketSymbol)GetValue(SymbolProperty); }
            set { SetValue(SymbolProperty, value); }
        }

        /// <summary>
        /// Gets the value of the native frequency for the market instrument.
        /// </summary>
        public VeldeliaSymbolFrequency NativeFrequency
        {
            get { return (VeldeliaSymbolFrequency)GetValue(NativeFrequencyProperty); }
            private set { SetValue(__nativeFrequencyPropertyKey, value); }
        }

        /// <summary>
        /// Called internally when the property is changed.
        /// </summary>
        /// <param name="d">The object.</param>
        /// <param name="e">The event arguments.</param>
        private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var oldValue = (MarketSymbol)e.OldValue;
            var newValue = (MarketSymbol)e.NewValue;
            ((SymbolInfo)d).OnSymbolChanged(oldValue, newValue);
        }

        /// <summary>
        /// Called when the symbol dependency property changes.
        /// </summary>
        /// <param name="oldSymbol">The old symbol.</param>
        /// <param name="newSymbol">The new symbol.</param>
        private void OnSymbolChanged(MarketSymbol oldSymbol, MarketSymbol newSymbol)
        {
            if (oldSymbol is INotifyPropertyChanged oldNotifier)
            {
                oldNotifier.PropertyChanged -= OnSymbolPropertyChanged;
            }

            if (newSymbol is INotifyPropertyChanged newNotifier)
            {
                newNotifier.PropertyChanged += OnSymbolPropertyChanged;
            }

            UpdateNativeFrequency(newSymbol as MarketSymbolInfo);
        }

        /// <summary>
        /// Called when the symbol or one of its notifiable property values change.
        /// </summary>
        /// <param name="sender">The object.</param>
        /// <param name="e">The event arguments.</param>
        private void OnSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ReferenceEquals(sender, Symbol) && NotifyPropertyChangedHelpers.MatchesWith(e, nameof(MarketSymbolInfo.NativeFrequency), true))
            {
                UpdateNativeFrequency(sender as MarketSymbolInfo);
            }
        }

        /// <summary>
        /// Updates the native frequency value when symbols are changed.
        /// </summary>
        /// <param name="symbolInfo">The symbol with loaded market data info.</param>
        private void UpdateNativeFrequency(MarketSymbolInfo symbolInfo)
        {
            if (VeldeliaSymbolFrequency.TryParse(symbolInfo?.NativeFrequency, out VeldeliaSymbolFrequency frequency))
            {
                NativeFrequency = frequency;
            }
            else
            {
                NativeFrequency = null;
            }
        }
    }
}
