/*
 * Code-behind for a control that shows a ServerBroadcastMessageContainer bound through the
 * Messages dependency property and lets the user page through it. Prev and Next first mark the
 * current message as read, then move the container's cursor, and each action does nothing when
 * Messages is null. Clicked links are handed to Process.Start only when they are absolute http or
 * https URLs.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Interaction logic for BroadcastMessages.xaml
    /// </summary>
    public partial class BroadcastMessages : UserControl
    {
        static BroadcastMessages()
        {
            // The field is passed by ref so the helper can assign it once, before any instance
            // exists.
            default(PropertyHelper<BroadcastMessages>).Register<ServerBroadcastMessageContainer>(ref MessagesProperty, nameof(Messages));
        }

        public static readonly DependencyProperty MessagesProperty;

        public ServerBroadcastMessageContainer Messages
        {
            get { return (ServerBroadcastMessageContainer)GetValue(MessagesProperty); }
            set { SetValue(MessagesProperty, value); }
        }

        public static readonly DependencyProperty NavigationButtonsEnabledProperty;

        public BroadcastMessages()
        {
            this.InitializeComponent();
        }

        public void MoveToFirstUnread()
        {
            var container = Messages;
            if (container == null)
                return;

            container.MoveToFirstUnread();
        }

        public void MarkCurrentAsRead()
        {
            var container = Messages;
            if (container != null)
            {
                var currentMessage = container.Current;
                if (currentMessage != null)
                {
                    currentMessage.Read = true;
                }
            }
        }

        private void OnPrevClicked(object sender, RoutedEventArgs e)
        {
            // Marking before moving makes the message being left count as read.
            MarkCurrentAsRead();
            var container = Messages;
            if (container != null)
            {
                container.MovePrev();
            }
        }

        private void OnNextClicked(object sender, RoutedEventArgs e)
        {
            MarkCurrentAsRead();
            var container = Messages;
            if (container != null)
            {
                container.MoveNext();
            }
        }

        private void OnBroadcastMessageLinkClicked(object sender, LinkClickedEventArgs args)
        {
            string linkUrl = args.Url;
            // Relative URLs and any other scheme, such as file or mailto, are never launched.
            if (!String.IsNullOrEmpty(linkUrl) && Uri.TryCreate(linkUrl, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    try
                    {
                        Process.Start(linkUrl);
                    }
                    catch
                    {
                        // Failing to launch the default browser is ignored.
                    }
                }
            }
        }
    }
}
