/*
 * Custom-chrome window that wires four optional template parts to window behaviour: the caption
 * TextBlock is hooked into the base class's non-client hit testing, and the minimize, maximize and
 * close buttons change WindowState or close the window. Hit testing is split between two handlers:
 * the caption handler claims its own element as Caption, and the OnNCHitTest override claims
 * whatever is still unhandled as Client. A part missing from the template leaves only its own
 * feature unwired.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    [TemplatePart(Name = "PART_Caption", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_MinimizeButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_MaximizeButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_CloseButton", Type = typeof(Button))]
    public class DefaultWindow : WindowEx
    {
        private TextBlock _caption;
        private Button _minimizeButton;
        private Button _maximizeButton;
        private Button _closeButton;

        public Geometry IconData
        {
            get => (Geometry)GetValue(IconDataProperty);
            set => SetValue(IconDataProperty, value);
        }

        /// <summary>
        /// Registered without metadata, so IconData defaults to null until something sets it.
        /// </summary>
        public static DependencyProperty IconDataProperty = DependencyProperty.Register("IconData",
                                                                                        typeof(Geometry),
                                                                                        typeof(DefaultWindow));

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Each part is looked up by name and cast with as, so a missing part or one of the
            // wrong type yields null and is skipped below rather than throwing.
            _caption = GetTemplateChild("PART_Caption") as TextBlock;
            _minimizeButton = GetTemplateChild("PART_MinimizeButton") as Button;
            _maximizeButton = GetTemplateChild("PART_MaximizeButton") as Button;
            _closeButton = GetTemplateChild("PART_CloseButton") as Button;

            if (_caption != null)
            {
                AddNCHitTestHandler(_caption, NCHitTestCaption);
            }

            if (_minimizeButton != null)
            {
                _minimizeButton.Click += OnMinimizeClick;
            }

            if (_maximizeButton != null)
            {
                _maximizeButton.Click += OnChangeWindowStateClick;
            }

            if (_closeButton != null)
            {
                _closeButton.Click += OnCloseClick;
            }
        }

        /// <summary>
        /// Fallback for every hit test not already claimed, for example by the caption handler,
        /// which is then reported as Client.
        /// </summary>
        protected override void OnNCHitTest(HitTestEventArgs args)
        {
            if (!args.Handled)
            {
                args.Handled = true;
                args.HitTestResult = HitTestValue.Client;
            }
        }

        private void NCHitTestCaption(object sender, HitTestEventArgs args)
        {
            if (!args.Handled)
            {
                args.Handled = true;
                args.HitTestResult = HitTestValue.Caption;
            }
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs args)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnChangeWindowStateClick(object sender, RoutedEventArgs args)
        {
            // Toggle: Normal becomes Maximized, while Maximized or Minimized both return to
            // Normal.
            WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
        }

        private void OnCloseClick(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
