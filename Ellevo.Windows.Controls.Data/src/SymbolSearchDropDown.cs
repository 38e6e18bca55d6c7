/*
 * Wraps a templated popup with apply, cancel, clear and check-all controls, and turns their clicks
 * and the popup's opening and closing into bubbling routed events raised on this control.
 * OnApplyTemplate finds the named template parts and subscribes to them, so nothing is wired until
 * a template is applied, and any part the template lacks is simply skipped. Apply and cancel close
 * the popup before raising their event, while clear and check-all only raise events and leave the
 * actual checking of items to listeners. A check-all change arrives either from a click on
 * PART_ChangeAll or from CheckAllCommand executed by a checkbox inside the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data {
    public class SymbolSearchDropDown : ContentControl {
        private HierarchicalPopup _popup;
        private ButtonBase _applyButton;
        private ButtonBase _cancelButton;
        private ButtonBase _clearButton;
        private CheckBox _leftCheckAllBox;
        public static readonly DependencyProperty TitleProperty;
        public static readonly DependencyProperty DefaultTitleProperty;
        public static readonly DependencyProperty LeftButtonTitleProperty;
        public static readonly DependencyProperty AllIsCheckedProperty;
        /// <summary>
        /// Bound per instance in the constructor; a checkbox in this control's tree that executes
        /// it reaches OnCheckAll, which reads that checkbox's IsChecked.
        /// </summary>
        public static readonly RoutedUICommand CheckAllCommand = new("Check All", "Check All", typeof(SymbolSearchDropDown));
        public static readonly RoutedEvent OnCancelButtonClickEvent;
        public static readonly RoutedEvent OnDropDownOpenEvent;

        public static readonly RoutedEvent OnPopupOpenEvent;
        public static readonly RoutedEvent OnPopupCloseEvent;
        public static readonly RoutedEvent OnAllCheckedEvent;
        public static readonly RoutedEvent OnAllUncheckedEvent;
        public static readonly RoutedEvent OnApplyButtonClickEvent;

        /// <summary>
        /// Registers every routed event with this type as owner and points the default style key at
        /// this type, so the theme style for it supplies the template with the PART_ elements.
        /// </summary>
        static SymbolSearchDropDown() {
            OnCancelButtonClickEvent = EventManager.RegisterRoutedEvent("OnCancelButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SymbolSearchDropDown));
            OnDropDownOpenEvent = EventManager.RegisterRoutedEvent("OnDropDownOpen", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SymbolSearchDropDown));
            OnPopupOpenEvent = EventManager.RegisterRoutedEvent("OnPopupOpen", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SymbolSearchDropDown));
            OnPopupCloseEvent = EventManager.RegisterRoutedEvent("OnPopupClose", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SymbolSearchDropDown));
            OnAllCheckedEvent = EventManager.RegisterRoutedEvent("OnAllChecked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SymbolSearchDropDown));
            OnAllUncheckedEvent = EventManager.RegisterRoutedEvent("OnAllUnchecked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SymbolSearchDropDown));
            OnApplyButtonClickEvent = EventManager.RegisterRoutedEvent("OnApplyButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SymbolSearchDropDown));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolSearchDropDown), new FrameworkPropertyMetadata(typeof(SymbolSearchDropDown)));
            // Each Register call fills the matching static field; AllIsChecked is a nullable bool
            // whose default value is false.
            new PropertyHelper<SymbolSearchDropDown>()
                .Register<string>(ref TitleProperty, nameof(Title))
                .Register<string>(ref DefaultTitleProperty, nameof(DefaultTitle))
                .Register<string>(ref LeftButtonTitleProperty, nameof(LeftButtonTitle))
                .Register<bool?>(ref AllIsCheckedProperty, nameof(AllIsChecked), false);
        }
        
        /// <summary>
        /// Added per instance so CheckAllCommand executed by any element inside this control routes
        /// to OnCheckAll.
        /// </summary>
        public SymbolSearchDropDown() {
            CommandBindings.Add(new CommandBinding(CheckAllCommand, OnCheckAll));
        }

        /// <summary>
        /// These wrappers attach handlers to the routed events; because the events bubble, a
        /// handler added here also receives the same events raised by a nested
        /// SymbolSearchDropDown.
        /// </summary>
        public event RoutedEventHandler OnCancelButtonClick {
            add => AddHandler(OnCancelButtonClickEvent, value);
            remove => RemoveHandler(OnCancelButtonClickEvent, value);
        }
        public event RoutedEventHandler OnDropDownOpen {
            add => AddHandler(OnDropDownOpenEvent, value);
            remove => RemoveHandler(OnDropDownOpenEvent, value);
        }
        public event RoutedEventHandler OnPopupOpen {
            add => AddHandler(OnPopupOpenEvent, value);
            remove => RemoveHandler(OnPopupOpenEvent, value);
        }
        public event RoutedEventHandler OnPopupClose {
            add => AddHandler(OnPopupCloseEvent, value);
            remove => RemoveHandler(OnPopupCloseEvent, value);
        }
        public event RoutedEventHandler OnAllChecked {
            add => AddHandler(OnAllCheckedEvent, value);
            remove => RemoveHandler(OnAllCheckedEvent, value);
        }
        public event RoutedEventHandler OnAllUnchecked {
            add => AddHandler(OnAllUncheckedEvent, value);
            remove => RemoveHandler(OnAllUncheckedEvent, value);
        }
        public event RoutedEventHandler OnApplyButtonClick {
            add => AddHandler(OnApplyButtonClickEvent, value);
            remove => RemoveHandler(OnApplyButtonClickEvent, value);
        }

        public string? Title {
            get => GetValue(TitleProperty) as string;
            set => SetValue(TitleProperty, value);
        }

        public string? DefaultTitle {
            get => GetValue(DefaultTitleProperty) as string;
            set => SetValue(DefaultTitleProperty, value);
        }

        public string? LeftButtonTitle {
            get => GetValue(LeftButtonTitleProperty) as string;
            set => SetValue(LeftButtonTitleProperty, value);
        }
        public bool? AllIsChecked {
            get => (bool?)GetValue(AllIsCheckedProperty);
            set => SetValue(AllIsCheckedProperty, value);
        }

        /// <summary>
        /// A template can be applied more than once; detaching from each old part first stops a
        /// discarded part from raising events and avoids double subscriptions when a part is
        /// reused.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            if (_popup != null) {
                _popup.Opened -= OnPopupOpened;
                _popup.Closed -= OnPopupClosed;
            }
            // The "as" cast treats a part of the wrong type the same as a missing one, leaving the
            // field null and that feature inactive.
            _popup = GetTemplateChild("PART_Popup") as HierarchicalPopup;
            if (_popup != null) {
                _popup.Opened += OnPopupOpened;
                _popup.Closed += OnPopupClosed;

            }
            if (_applyButton != null) {
                _applyButton.Click -= OnApplyClick;
            }
            _applyButton = GetTemplateChild("PART_ApplyButton") as ButtonBase;
            if (_applyButton != null) {
                _applyButton.Click += OnApplyClick;
            }
            if (_cancelButton != null) {
                _cancelButton.Click -= OnCancelClick;

            }
            _cancelButton = GetTemplateChild("PART_CancelButton") as ButtonBase;
            if (_cancelButton != null) {
                _cancelButton.Click += OnCancelClick;
            }
            if (_clearButton != null) {
                _clearButton.Click -= OnClearButtonClick;

            }
            _clearButton = GetTemplateChild("PART_ClearButton") as ButtonBase;
            if (_clearButton != null) {
                _clearButton.Click += OnClearButtonClick;
            }
            if (_leftCheckAllBox != null) {
                _leftCheckAllBox.Click -= OnCheckAllClick;
                
            }
            _leftCheckAllBox = GetTemplateChild("PART_ChangeAll") as CheckBox;
            if (_leftCheckAllBox != null) {
                _leftCheckAllBox.Click += OnCheckAllClick;

            }
        }

        /// <summary>
        /// IsChecked is null only for a three-state box in its indeterminate state, and then no
        /// event is raised; true raises OnAllChecked and false raises OnAllUnchecked.
        /// </summary>
        private void OnCheckAllClick(object sender, RoutedEventArgs e) {
            var allIsChecked = _leftCheckAllBox.IsChecked;
            if (allIsChecked.HasValue) {
                if (allIsChecked.Value) {
                    RaiseEvent(new RoutedEventArgs(OnAllCheckedEvent, this));
                } else {
                    RaiseEvent(new RoutedEventArgs(OnAllUncheckedEvent, this));
                }
            }
        }

        /// <summary>
        /// Uses the command's original source rather than _leftCheckAllBox, so any checkbox bound
        /// to CheckAllCommand works; a source that is not a CheckBox, or an indeterminate one,
        /// raises nothing.
        /// </summary>
        private void OnCheckAll(object sender, ExecutedRoutedEventArgs e) {
            var checkBox = e.OriginalSource as CheckBox;
            if (checkBox is not null) {
                var allIsChecked = checkBox.IsChecked;
                if (allIsChecked.HasValue) {
                    if (allIsChecked.Value) {
                        RaiseEvent(new RoutedEventArgs(OnAllCheckedEvent, this));
                    } else {
                        RaiseEvent(new RoutedEventArgs(OnAllUncheckedEvent, this));
                    }
                }

            }
        }

        /// <summary>
        /// Re-raises the popup's plain Closed event as a bubbling routed event so ancestors can
        /// react without access to the template part.
        /// </summary>
        private void OnPopupClosed(object sender, EventArgs e) {
            RaiseEvent(new RoutedEventArgs(OnPopupCloseEvent, this));
        }

        /// <summary>
        /// Same forwarding for Opened, giving ancestors OnPopupOpen.
        /// </summary>
        private void OnPopupOpened(object sender, EventArgs e) {
            RaiseEvent(new RoutedEventArgs(OnPopupOpenEvent, this));
        }

        /// <summary>
        /// Closing happens before the event is raised, so the popup is already set to closed when
        /// OnCancelButtonClick handlers run.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e) {
            _popup.IsOpen = false;
            RaiseEvent(new RoutedEventArgs(OnCancelButtonClickEvent, this));

        }

        /// <summary>
        /// Mirrors OnCancelClick; only the raised event differs, letting listeners tell apply from
        /// cancel.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e) {
            _popup.IsOpen = false;
            RaiseEvent(new RoutedEventArgs(OnApplyButtonClickEvent, this));
        }

        /// <summary>
        /// Clear reuses OnAllUncheckedEvent, so listeners cannot tell it from unchecking the
        /// check-all box; it changes neither _leftCheckAllBox.IsChecked nor AllIsChecked, and the
        /// popup stays open.
        /// </summary>
        private void OnClearButtonClick(object sender, RoutedEventArgs e) {
            RaiseEvent(new RoutedEventArgs(OnAllUncheckedEvent, this));
        }


    }
}
