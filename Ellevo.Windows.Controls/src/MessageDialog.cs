using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// A modal message box: either the system one (standard buttons), or one whose buttons are
    /// given by their contents and which answers with the index of the button pressed.
    /// </summary>
    public class MessageDialog : Window
    {
        private int _result = -1;

        private MessageDialog(Window owner, string title, object content, IEnumerable<object> buttons,
            Orientation? buttonOrientation, ImageSource image, int defaultButtonIndex,
            DataTemplate contentTemplate, DataTemplate buttonTemplate)
        {
            Owner = owner;
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            var buttonPanel = new StackPanel
            {
                Orientation = buttonOrientation ?? Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
            };
            int index = 0;
            foreach (var buttonContent in buttons)
            {
                int buttonIndex = index++;
                var button = new Button
                {
                    Content = buttonContent,
                    ContentTemplate = buttonTemplate,
                    MinWidth = 75,
                    Margin = new Thickness(4, 0, 0, 4),
                    Padding = new Thickness(8, 2, 8, 2),
                    IsDefault = buttonIndex == defaultButtonIndex,
                };
                button.Click += (_, _) =>
                {
                    _result = buttonIndex;
                    DialogResult = true;
                };
                buttonPanel.Children.Add(button);
            }

            var body = new DockPanel { Margin = new Thickness(12), MaxWidth = 520 };
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            body.Children.Add(buttonPanel);
            if (image != null)
            {
                var icon = new Image { Source = image, Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(icon, Dock.Left);
                body.Children.Add(icon);
            }
            body.Children.Add(content is string text && contentTemplate == null
                ? new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
                : new ContentPresenter { Content = content, ContentTemplate = contentTemplate });
            Content = body;
        }

        /// <returns>The index of the button pressed, or -1 when the dialog was closed otherwise.</returns>
        public static int Show(Window owner, string title, object content, IEnumerable<object> buttons,
            Orientation? buttonOrientation = null, ImageSource image = null, int defaultButtonIndex = -1,
            DataTemplate contentTemplate = null, DataTemplate buttonTemplate = null)
        {
            var dialog = new MessageDialog(owner, title, content, buttons, buttonOrientation, image,
                defaultButtonIndex, contentTemplate, buttonTemplate);
            dialog.ShowDialog();
            return dialog._result;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
            => owner != null
                ? MessageBox.Show(owner, messageBoxText, caption, button, icon, defaultResult)
                : MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);

        public static void ShowNotification(Window owner, string title, string message)
            => Show(owner, title, message, new object[] { "OK" }, defaultButtonIndex: 0);
    }
}
