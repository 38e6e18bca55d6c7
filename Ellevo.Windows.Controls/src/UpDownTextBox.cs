/*
 * Spin-box style control that wraps the template's PART_TextBox and turns user gestures into
 * Increment and Decrement routed events; it never changes Text itself, so handlers of those events
 * must do the stepping. Up and Down keys, mouse wheel movement, and clicks on template buttons
 * whose Tag holds a Key all lead to those events, the buttons by replaying their key through the
 * PreviewKeyDown class handler. Text and TextAlignment reuse TextBox's own dependency properties,
 * and the inner box's TextChanged is re-raised from this control. Members that touch the inner box
 * do nothing before the template is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Ellevo.Windows.Controls
{
    public class UpDownTextBox : Control
    {
        public UpDownTextBox()
        {
        }

        //---------------------------
        // public DependencyPropertys
        //---------------------------
        public static readonly DependencyProperty TextProperty;
        public static readonly DependencyProperty TextAlignmentProperty;
        public static readonly DependencyProperty UnitProperty;

        //-----------------------
        // EncapsulatedTextBox ref
        //-----------------------
        private TextBox _textBox;

        //------------
        // Constructor
        //------------
        static UpDownTextBox()
        {
            // AddOwner shares the TextBox property identifiers with this type, while each
            // UpDownTextBox instance still keeps its own values.
            TextProperty = TextBox.TextProperty.AddOwner(typeof(UpDownTextBox));
            TextAlignmentProperty = TextBox.TextAlignmentProperty.AddOwner(typeof(UpDownTextBox));
            UnitProperty = DependencyProperty.Register("Unit", typeof(string), typeof(UpDownTextBox));

            IncrementEvent = EventManager.RegisterRoutedEvent("Increment", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UpDownTextBox));
            DecrementEvent = EventManager.RegisterRoutedEvent("Decrement", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UpDownTextBox));
            // This is the same routed event as TextBoxBase.TextChangedEvent, not a new one.
            TextChangedEvent = TextBoxBase.TextChangedEvent.AddOwner(typeof(UpDownTextBox));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(UpDownTextBox), new FrameworkPropertyMetadata(typeof(UpDownTextBox)));

            // Class handlers run for every instance: button clicks bubbling out of the template
            // and PreviewKeyDown tunnelling toward the inner text box both pass through this
            // control.
            EventManager.RegisterClassHandler(typeof(UpDownTextBox), ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClick));
            EventManager.RegisterClassHandler(typeof(UpDownTextBox), PreviewKeyDownEvent, new KeyEventHandler(OnTextBoxKeyDown));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _textBox = GetTemplateChild("PART_TextBox") as TextBox;

            if (_textBox != null)
            {
                // The inner event would bubble through this control as the same routed event;
                // marking it handled and raising a fresh one means ordinary TextChanged handlers
                // here see one notification with this control as its source.
                _textBox.TextChanged += (sender, args) =>
                {
                    // Set the Handled flag to true before firing the event from the parent.
                    args.Handled = true;
                    RaiseEvent(new TextChangedEventArgs(TextChangedEvent, args.UndoAction, args.Changes));
                };
            }
        }

        public void Select(int start, int length)
        {
            if (_textBox != null)
            {
                _textBox.Select(start, length);
            }
        }

        public void SelectAll()
        {
            if (_textBox != null)
            {
                _textBox.SelectAll();
            }
        }

        /// <summary>
        /// Before the template is applied there is no inner box, so this reads empty and CaretIndex
        /// reads null.
        /// </summary>
        public string SelectedText => _textBox == null ? "" : _textBox.SelectedText;

        public int? CaretIndex
        {
            get => _textBox?.CaretIndex;
            set
            {
                if (_textBox != null)
                {
                    _textBox.CaretIndex = value.Value;
                }
            }
        }

        public string Text
        {
            set { SetValue(TextProperty, value); }
            get { return (string)GetValue(TextProperty); }
        }

        public TextAlignment TextAlignment
        {
            set { SetValue(TextAlignmentProperty, value); }
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
        }

        public string Unit
        {
            set { SetValue(UnitProperty, value); }
            get { return (string)GetValue(UnitProperty); }
        }

        //--------------
        // Event Handlers
        //--------------

        static void OnButtonClick(object sender, RoutedEventArgs args)
        {
            UpDownTextBox updown = (UpDownTextBox)sender;
            updown.OnButtonClick(args);
        }

        void OnButtonClick(RoutedEventArgs args)
        {
            if (!(args.OriginalSource is ButtonBase button))
            {
                return;
            }

            // Tag must hold a boxed Key; any other Tag yields null and the click is merely marked
            // handled.
            Key? key = button.Tag as Key?;

            if (key != null && _textBox != null)
            {
                _textBox.Focus();

                // Simulated key press: PreviewKeyDown raised on the inner box tunnels through this
                // control's class handler, so a Key.Up tag is handled there and becomes Increment.
                // Only if nothing handles it does a KeyDown follow, letting the text box treat it
                // as an ordinary key.
                KeyEventArgs args2 = new KeyEventArgs(Keyboard.PrimaryDevice,
                                                       PresentationSource.FromVisual(_textBox),
                                                       0, key.Value);
                args2.RoutedEvent = PreviewKeyDownEvent;
                _textBox.RaiseEvent(args2);

                if (!args2.Handled)
                {
                    _textBox.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                                                          PresentationSource.FromVisual(_textBox),
                                                          0, key.Value) { RoutedEvent = KeyDownEvent });
                }
            }
            // Every button click reaching the control is consumed here, whether or not it carried
            // a Key.
            args.Handled = true;
        }

        //----------------
        // Event Increment
        //----------------
        public static readonly RoutedEvent IncrementEvent;

        public event RoutedEventHandler Increment
        {
            add { AddHandler(IncrementEvent, value); }
            remove { RemoveHandler(IncrementEvent, value); }
        }

        //----------------
        // Event Decrement
        //----------------
        public static readonly RoutedEvent DecrementEvent;

        public event RoutedEventHandler Decrement
        {
            add { AddHandler(DecrementEvent, value); }
            remove { RemoveHandler(DecrementEvent, value); }
        }

        //---------
        // TextChanged event
        //---------
        public static readonly RoutedEvent TextChangedEvent;

        public event TextChangedEventHandler TextChanged
        {
            add { AddHandler(TextChangedEvent, value); }
            remove { RemoveHandler(TextChangedEvent, value); }
        }

        static void OnTextBoxKeyDown(object sender, KeyEventArgs args)
        {
            UpDownTextBox updown = (UpDownTextBox)sender;
            updown.OnTextBoxKeyDown(args);
        }

        void OnTextBoxKeyDown(KeyEventArgs args)
        {
            // Only Up and Down are intercepted: Up raises Increment, Down raises Decrement, and
            // all other keys reach the text box untouched.
            if (args.Key == Key.Up || args.Key == Key.Down)
            {
                args.Handled = true;
                RaiseEvent(new RoutedEventArgs(args.Key == Key.Up ? IncrementEvent : DecrementEvent));
            }
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            // The wheel is consumed before anything else sees it. The sign of Delta picks the
            // event: +120 raises Increment, -120 raises Decrement and 0 raises nothing; the
            // magnitude is ignored, so one wheel message gives one event whatever its size.
            e.Handled = true;
            base.OnPreviewMouseWheel(e);

            if (e.Delta != 0)
            {
                RaiseEvent(new RoutedEventArgs(e.Delta > 0 ? IncrementEvent : DecrementEvent));
            }
        }

        /// <summary>
        /// Focus landing on the control itself is passed on to the inner text box so that typing
        /// goes there.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            if (_textBox != null)
            {
                _textBox.Focus();
            }
        }
    }
}
