/*
 * A button that, when clicked with a non-empty Id, marks that Id as active on its SplitSlide and
 * raises a bubbling routed event carrying the Id. Handlers receive RegisterInterestEventArgs whose
 * FailSafe action sets the Id's interest on the same slide to None, so a handler can undo the
 * mark. Clearing Id through the CLR property first sets the previous Id's interest to Unknown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    public class RegisterInterestButton : Button
    {
        /// <summary>
        /// Bubbles, so a container can handle registrations from every button inside it.
        /// </summary>
        public static readonly RoutedEvent InterestRegisteredEvent = EventManager.RegisterRoutedEvent(
            "RegisteredInterest",
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(RegisterInterestButton));

        public static readonly DependencyProperty IdProperty;
        public static readonly DependencyProperty SlideProperty;

        static RegisterInterestButton()
        {
            var helper1 = new PropertyHelper<RegisterInterestButton>();

            helper1
                .Register<string>(ref IdProperty, "Id", FrameworkPropertyMetadataOptions.None)
                .Register<SplitSlide>(ref SlideProperty, "SlideContent", FrameworkPropertyMetadataOptions.None);
        }
        public event RoutedEventHandler InterestRegisteredHandler
        {
            add => AddHandler(InterestRegisteredEvent, value);
            remove => RemoveHandler(InterestRegisteredEvent, value);
        }
        public string Id
        {
            get => (string)GetValue(IdProperty);
            set
            {
                // Runs only when Id is assigned through this property, since bindings and SetValue
                // go to the dependency property directly. The old Id is read before the new value
                // is stored, so the previous Id's interest is the one reset.
                if (string.IsNullOrEmpty(value))
                {
                    SlideContent.SetInterest(Id, SynchronizationStatus.Unknown);
                    SetValue(IdProperty, value);
                }
                else
                {
                    SetValue(IdProperty, value);
                }
            }
        }
        public SplitSlide SlideContent
        {
            get => (SplitSlide)GetValue(SlideProperty);
            set => SetValue(SlideProperty, value);
        }
        /// <summary>
        /// Returns the args so a caller can inspect them after handlers run; a null control raises
        /// nothing and yields null.
        /// </summary>
        internal static RoutedEventArgs RaiseInterestRegisteredEvent(UIElement control, string id)
        {
            if (control is null)
            {
                return null;
            }
            // The FailSafe closure captures the control and the Id and reads SlideContent only
            // when invoked, so it acts on whichever slide is set at that time.
            var args = new RegisterInterestEventArgs(id, () =>
            {
                ((control as RegisterInterestButton).SlideContent as SplitSlide).SetInterest(id,
                    SynchronizationStatus.None);
            })
            { RoutedEvent = InterestRegisteredEvent };
            control.RaiseEvent(args);
            return args;
        }
        public RegisterInterestButton()
        {
            Click += OnClicked;
        }
        private void OnClicked(object sender, RoutedEventArgs e)
        {
            // An empty Id makes the click do nothing. The slide is marked before the event is
            // raised, so handlers already see the Activity status.
            if (!string.IsNullOrEmpty(Id))
            {
                SlideContent.SetInterest(Id, SynchronizationStatus.Activity);
                RaiseInterestRegisteredEvent();
            }
        }
        private void RaiseInterestRegisteredEvent()
        {
            RaiseInterestRegisteredEvent(this, Id);
        }
    }
    public class RegisterInterestEventArgs : RoutedEventArgs
    {
        public readonly string Id;
        /// <summary>
        /// Unlike Id, this field is not readonly, so a handler can replace the undo action before
        /// later handlers run.
        /// </summary>
        public Action FailSafe;
        public RegisterInterestEventArgs(string id, Action failSafe)
        {
            Id = id;
            FailSafe = failSafe;
        }
    }
}
