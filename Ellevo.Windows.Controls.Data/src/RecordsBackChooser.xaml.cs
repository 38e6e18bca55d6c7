/*
 * Shows an integer "records back" count as a clickable control that opens a popup editor, where
 * the user stages a new count and then commits or discards it. Template parts found in
 * OnApplyTemplate are wired through property setters that move event handlers from old parts to
 * new ones. The editor's Value binding is pushed or refreshed by hand: applying calls UpdateSource
 * and resetting calls UpdateTarget, so edits stay staged until applied. The two read-only
 * properties, IsApplyEnabled and GuideText, are never assigned; coercion recomputes them whenever
 * RecordsBack, Aggregation or the editor value changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;
namespace Ellevo.Windows.Controls.Data
{
    [TemplatePart(Name = "PART_Hyperlink", Type = typeof(Hyperlink))]
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_ValueEditor", Type = typeof(IntegerUpDown))]
    [TemplatePart(Name = "PART_ApplyButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_CancelButton", Type = typeof(ButtonBase))]
    public class RecordsBackChooser : Control
    {
        public static readonly DependencyProperty RecordsBackProperty;
        public static readonly DependencyProperty AggregationProperty;
        public static readonly DependencyProperty IsApplyEnabledProperty;
        /// <summary>
        /// Holding the key lets this class change IsApplyEnabled while outside code can only read
        /// it; GuideTextPropertyKey does the same for GuideText.
        /// </summary>
        private static readonly DependencyPropertyKey IsApplyEnabledPropertyKey;
        public static readonly DependencyProperty GuideTextProperty;
        private static readonly DependencyPropertyKey GuideTextPropertyKey;
        private Hyperlink _hyperlink;
        private Popup _popup;
        private IntegerUpDown _valueEditor;
        private ButtonBase _applyButton;
        private ButtonBase _cancelButton;
        /// <summary>
        /// Position of a left or right press that captured the mouse. It is non-null only between
        /// that press and its release or loss of capture, and while set it stops a second press
        /// from restarting the gesture.
        /// </summary>
        private Point? _mouseDownPoint;
        static RecordsBackChooser()
        {
            var helper1 = new PropertyHelper<RecordsBackChooser>();
            // RecordsBack defaults to 30 and binds two-way unless a binding says otherwise; its
            // change callback re-coerces the derived properties.
            helper1 = helper1.Register<int>(ref RecordsBackProperty,
                "RecordsBack",
                new FrameworkPropertyMetadata(30,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
                    , RecordsBackPropertyChangedCallback
                ));

            // Aggregation inherits down the element tree, so a value set on an ancestor reaches
            // this control unless one is set locally.
            helper1 = helper1.Register<Aggregation>(
                ref AggregationProperty,
                "Aggregation",
                new FrameworkPropertyMetadata(
                    Ellevo.Data.Aggregation.Daily,
                    FrameworkPropertyMetadataOptions.Inherits ,
                    AggregationChangedCallback
                ));
            // The stored value of IsApplyEnabled stays false, and its effective value comes only
            // from the coerce callback, so the class calls CoerceValue instead of setting it.
            helper1 = helper1.RegisterReadOnly<bool>(
                ref IsApplyEnabledPropertyKey, ref IsApplyEnabledProperty,
                "IsApplyEnabled",
                new FrameworkPropertyMetadata(false)
                {
                    CoerceValueCallback = CoerceIsApplyEnabledCallback
                });

            // GuideText likewise has a null default and gets its text only from coercion.
            helper1.RegisterReadOnly<string>(
                ref GuideTextPropertyKey, ref GuideTextProperty,
                "GuideText",
                new FrameworkPropertyMetadata(null)
                {
                    CoerceValueCallback = CoerceGuideTextCallback
                });

            // Points default style lookup at this type, so the theme template that supplies the
            // PART_ elements is used.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RecordsBackChooser),
                new FrameworkPropertyMetadata(typeof(RecordsBackChooser)));
            CursorProperty.OverrideMetadata(typeof(RecordsBackChooser),
                new FrameworkPropertyMetadata(Cursors.Hand));
        }
        public int RecordsBack
        {
            get => (int)GetValue(RecordsBackProperty);
            set => SetValue(RecordsBackProperty, value);
        }
        public Aggregation Aggregation
        {
            get => (Aggregation)GetValue(AggregationProperty);
            set => SetValue(AggregationProperty, value);
        }
        public bool IsApplyEnabled
        {
            get => (bool)GetValue(IsApplyEnabledProperty);
            private set => SetValue(IsApplyEnabledPropertyKey, value);
        }
        public string GuideText
        {
            get => (string)GetValue(GuideTextProperty);
            private set => SetValue(GuideTextPropertyKey, value);
        }
        protected Hyperlink Hyperlink
        {
            get => _hyperlink;
            private set
            {
                // Assigning the same part again changes nothing, so OnApplyTemplate can run more
                // than once without doubling handlers; a replaced part has its Click handler
                // removed first.
                if (!ReferenceEquals(value, _hyperlink))
                {
                    if (_hyperlink != null)
                    {
                        _hyperlink.Click -= OnHyperlinkClicked;
                    }
                    _hyperlink = value;
                    if (_hyperlink != null)
                    {
                        _hyperlink.Click += OnHyperlinkClicked;
                    }
                }
            }
        }
        protected Popup Popup
        {
            get => _popup;
            private set
            {
                if (!ReferenceEquals(value, _popup))
                {
                    if (_popup != null)
                    {
                        _popup.Opened -= OnPopupOpened;
                        _popup.Closed -= OnPopupClosed;
                    }
                    _popup = value;
                    if (_popup != null)
                    {
                        _popup.Opened += OnPopupOpened;
                        _popup.Closed += OnPopupClosed;
                    }
                }
            }
        }
        /// <summary>
        /// Null when the template has no popup, so a comparison with false holds only when a popup
        /// exists and is closed.
        /// </summary>
        protected bool? IsPopupOpen => _popup?.IsOpen;
        protected IntegerUpDown ValueEditor
        {
            get => _valueEditor;
            private set
            {
                if (!ReferenceEquals(value, _valueEditor))
                {
                    if (_valueEditor != null)
                    {
                        _valueEditor.ValueChanged -= OnValueEditorValueChanged;
                        _valueEditor.PreviewKeyDown -= OnValueEditorPreviewKeyDown;
                    }
                    _valueEditor = value;
                    if (_valueEditor != null)
                    {
                        _valueEditor.PreviewKeyDown += OnValueEditorPreviewKeyDown;
                        _valueEditor.ValueChanged += OnValueEditorValueChanged;
                    }
                    // Both derived properties read the editor's value, so they are refreshed
                    // whenever the editor instance changes, including to null.
                    CoerceIsApplyEnabled();
                    CoerceGuideText();
                }
            }
        }
        protected int? EditorValue => _valueEditor?.Value;
        protected ButtonBase ApplyButton
        {
            get => _applyButton;
            private set
            {
                if (!ReferenceEquals(value, _applyButton))
                {
                    if (_applyButton != null)
                    {
                        _applyButton.Click -= OnApplyButtonClicked;
                    }
                    _applyButton = value;
                    if (_applyButton != null)
                    {
                        _applyButton.Click += OnApplyButtonClicked;
                    }
                }
            }
        }
        protected ButtonBase CancelButton
        {
            get => _cancelButton;
            private set
            {
                if (!ReferenceEquals(value, _cancelButton))
                {
                    if (_cancelButton != null)
                    {
                        _cancelButton.Click -= OnCancelButtonClicked;
                    }
                    _cancelButton = value;
                    if (_cancelButton != null)
                    {
                        _cancelButton.Click += OnCancelButtonClicked;
                    }
                }
            }
        }
        protected void CoerceIsApplyEnabled()
        {
            CoerceValue(IsApplyEnabledProperty);
        }
        protected void CoerceGuideText()
        {
            CoerceValue(GuideTextProperty);
        }
        /// <summary>
        /// Copies the bound source value back into the editor and drops staged edits; does nothing
        /// if the editor's Value has no binding.
        /// </summary>
        protected void ResetValueEditorBinding()
        {
            if (ValueEditor != null)
            {
                var expr = BindingOperations.GetBindingExpression(ValueEditor, IntegerUpDown.ValueProperty);
                expr?.UpdateTarget();
            }
        }
        /// <summary>
        /// Writes the editor's current value to the binding source; this is how an edit reaches
        /// RecordsBack when the template binds the two.
        /// </summary>
        protected void ApplyValueEditorBinding()
        {
            if (ValueEditor != null)
            {
                var expr = BindingOperations.GetBindingExpression(ValueEditor, IntegerUpDown.ValueProperty);
                expr?.UpdateSource();
            }
        }
        protected bool ShowPopup()
        {
            if (Popup != null)
            {
                // Only a closed-to-open change reloads the editor, so calling this while the popup
                // is open keeps the user's edits.
                if (!Popup.IsOpen)
                {
                    ResetValueEditorBinding();
                }
                CoerceIsApplyEnabled();
                Popup.IsOpen = true;
                return true;
            }
            return false;
        }
        protected void ClosePopup()
        {
            if (Popup != null)
            {
                Popup.IsOpen = false;
            }
        }
        //**
        // * events
        // */
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A part that is missing or of the wrong type becomes null through the as casts, and
            // each use checks for null, so the control still loads with a partial template.
            Hyperlink = GetTemplateChild("PART_Hyperlink") as Hyperlink;
            Popup = GetTemplateChild("PART_Popup") as Popup;
            ValueEditor = GetTemplateChild("PART_ValueEditor") as IntegerUpDown;
            ApplyButton = GetTemplateChild("PART_ApplyButton") as ButtonBase;
            CancelButton = GetTemplateChild("PART_CancelButton") as ButtonBase;
        }
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Return, Down, F2 or Space open the popup; the key is marked handled only when
            // ShowPopup found a popup.
            if (IsPopupOpen == false
                && e.Key.IsAny(Key.Return, Key.Down, Key.F2, Key.Space))
            {
                e.Handled = ShowPopup();
            }
        }
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // A press during a gesture already being tracked is ignored, so pressing the other
            // button mid-gesture does not move the start point.
            if (_mouseDownPoint.HasValue)
            {
                return;
            }
            if (e.ChangedButton == MouseButton.Left
                || e.ChangedButton == MouseButton.Right)
            {
                // Tracking starts only if capture succeeds, so the release reaches this control
                // even when the pointer has left it.
                if (CaptureMouse())
                {
                    _mouseDownPoint = e.GetPosition(this);
                    e.Handled = true;
                }
            }
        }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (_mouseDownPoint.HasValue)
            {
                e.Handled = true;
                try
                {
                    var lastPoint = _mouseDownPoint.Value;
                    var point = e.GetPosition(this);
                    ReleaseMouseCapture();
                    // Press and release count as a click only if the pointer stayed within the
                    // drag threshold; a press that drifts further is treated as a drag and opens
                    // nothing.
                    if (!DragSourceHelper.IsMouseMovementOverDragThreshold(point, lastPoint))
                    {
                        ShowPopup();
                    }
                }
                finally
                {
                    // Cleared in finally, so an exception while opening cannot leave the control
                    // believing a button is still down.
                    _mouseDownPoint = null;
                }
            }
        }
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            // Capture can be lost before the release; clearing here keeps the next press from
            // being ignored. The ReleaseMouseCapture call in OnMouseUp also ends up here.
            _mouseDownPoint = null;
        }
        private void OnHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            // Toggles the popup and marks the click handled so it does not bubble further.
            e.Handled = true;
            if (Popup != null)
            {
                if (Popup.IsOpen)
                {
                    ClosePopup();
                }
                else
                {
                    ShowPopup();
                }
            }
        }
        private void OnPopupClosed(object sender, EventArgs e)
        {
        }
        private void OnPopupOpened(object sender, EventArgs e)
        {
            // Selects the editor's text on opening so typing replaces the count at once.
            ValueEditor?.SelectAll();
        }
        //**
        // * value editor events
        // */
        private void OnValueEditorValueChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Each editor change checks again whether there is something to apply and updates the
            // guide text to describe the staged value.
            CoerceIsApplyEnabled();
            CoerceGuideText();
        }
        private void OnValueEditorPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return commits and closes only when the staged value differs from RecordsBack;
            // otherwise the key is left unhandled.
            if (e.Key == Key.Return)
            {
                if (IsApplyEnabled)
                {
                    e.Handled = true;
                    ApplyValueEditorBinding();
                    ClosePopup();
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape works in two steps: with a pending edit it first reverts the editor, and
                // once the editor matches RecordsBack again a further Escape closes the popup.
                e.Handled = true;
                if (IsApplyEnabled)
                {
                    ResetValueEditorBinding();
                }
                else
                {
                    ClosePopup();
                }
            }
        }
        //**
        // * buttons events
        // * */
        private void OnApplyButtonClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Apply leaves the popup open; if the binding source is RecordsBack, its change
            // callback then re-coerces IsApplyEnabled to false.
            ApplyValueEditorBinding();
        }
        private void OnCancelButtonClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Cancel discards staged edits before closing. Closing through the hyperlink leaves
            // them in place until the next open reloads the editor.
            ResetValueEditorBinding();
            ClosePopup();
        }
        protected virtual void OnValueChanged(int oldValue, int newValue)
        {
            CoerceIsApplyEnabled();
            CoerceGuideText();
        }
        protected virtual void OnAggregationChanged(Aggregation oldValue, Aggregation newValue)
        {
            CoerceGuideText();
        }
        /// <summary>
        /// Returns whether the editor differs from RecordsBack, e.g. RecordsBack 30 with editor 45
        /// gives true; without an editor the base value, false by default, stays.
        /// </summary>
        private object OnCoerceIsApplyEnabled(object baseValue)
        {
            return ValueEditor != null ? (RecordsBack != ValueEditor.Value).Box() : baseValue;
        }
        private object OnCoerceGuideText(object baseValue)
        {
            // baseValue is ignored. The text is built from the editor value rather than
            // RecordsBack, so it previews the staged count.
            var editorValue = EditorValue;
            if (editorValue.HasValue)
            {
                if (editorValue.Value < 0)
                {
                    return "invalid record count";
                }
                var aggregation = Aggregation;
                // With no aggregation, the count is shown as a plain number of records.
                if (aggregation != null)
                {
                    switch (aggregation.Type)
                    {
                        case AggregationType.Daily:
                            return $"{editorValue.Value} days back";
                        case AggregationType.Weekly:
                            return $"{editorValue.Value} weeks back";
                        case AggregationType.Monthly:
                            return $"{editorValue.Value} months back";
                        case AggregationType.Quarterly:
                            // A quarter is shown as three months, e.g. 4 becomes "12 months back".
                            return $"{editorValue.Value * 3} months back";
                        case AggregationType.Yearly:
                        case AggregationType.Custom_5_Yearly:
                            return $"{editorValue.Value} years back";
                        case AggregationType.CustomByMinute:
                            // The span is aggregation.Minutes times the count; e.g. 90 minutes
                            // times 20 is 1800 minutes, giving Days 1 and Hours 6, formatted as "1
                            // day, 6 hours, 0 min.".
                            var ts = TimeSpan.FromMinutes((double)(aggregation.Minutes * editorValue.Value));
                            if (ts.Days > 0)
                            {
                                // Argument 0 is not referenced by the format; 1 is the span,
                                // formatted with single custom specifiers, and 2 and 3 supply the
                                // unit words.
                                return string.Format("{1:%d} {2}, {1:%h} {3}, {1:%m} min.",
                                    editorValue.Value, ts, ts.Days > 1 ? "days" : "day", ts.Hours > 1 ? "hours" : "hour");
                            }
                            else
                            {
                                if (ts.Hours > 0)
                                {
                                    return string.Format("{1:%h} {2}, {1:%m} min.",
                                        editorValue.Value, ts, ts.Hours > 1 ? "hours" : "hour");
                                }
                                // Under an hour only the minute part is shown, e.g. 45 minutes
                                // gives "45 minutes back".
                                return string.Format("{1:%m} minutes back", editorValue.Value, ts);
                            }
                        case AggregationType.CustomByTransaction:
                            return $"{editorValue.Value} ticks back";
                        default:
                            return $"not supported...";
                    }
                }
                return $"{editorValue.Value} records";
            }
            // Reached when there is no editor or the editor holds no value.
            return $"unknown value";
        }
        //**
        //* property registration callbacks
        //*/
        private static void RecordsBackPropertyChangedCallback(DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            var oldValue = (int)e.OldValue;
            var newValue = (int)e.NewValue;
            // Forwards to the virtual handler only when old and new values differ.
            if (oldValue != newValue)
            {
                ((RecordsBackChooser)obj).OnValueChanged(oldValue, newValue);
            }
        }
        private static void AggregationChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var oldValue = (Aggregation)e.OldValue;
            var newValue = (Aggregation)e.NewValue;
            // Compares with Equals, so distinct Aggregation instances count as unchanged when the
            // type defines them as equal.
            if (!Equals(oldValue, newValue))
            {
                ((RecordsBackChooser)obj).OnAggregationChanged(oldValue, newValue);
            }
        }
        /// <summary>
        /// Static bridges required by the metadata; each sends coercion to the owning instance's
        /// private method.
        /// </summary>
        private static object CoerceIsApplyEnabledCallback(DependencyObject obj, object baseValue)
        {
            return ((RecordsBackChooser)obj).OnCoerceIsApplyEnabled(baseValue);
        }
        private static object CoerceGuideTextCallback(DependencyObject obj, object baseValue)
        {
            return ((RecordsBackChooser)obj).OnCoerceGuideText(baseValue);
        }
    }
}
