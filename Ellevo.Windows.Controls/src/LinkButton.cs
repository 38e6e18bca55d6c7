/*
 * A button that opens Link or, when Link is null, a mailto address built from Mail through the
 * shell. A Link that UriBuilder rejects opens nothing, and Mail is not tried instead.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public class LinkButton : Button
    {
        public static readonly DependencyProperty LinkProperty =
            DependencyProperty.Register("Link", typeof(string), typeof(LinkButton));

        public static readonly DependencyProperty MailProperty =
            DependencyProperty.Register("Mail", typeof(string), typeof(LinkButton));

        public LinkButton()
        {
            Click += OnClick;
        }

        public string Link
        {
            get => (string) GetValue(LinkProperty);
            set => SetValue(LinkProperty, value);
        }

        public string Mail
        {
            get => (string) GetValue(MailProperty);
            set => SetValue(MailProperty, value);
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // The click is marked handled first, so outer handlers see it as consumed even when
            // nothing opens.
            if (!e.Handled)
            {
                e.Handled = true;

                string link = null;

                if (null != Link)
                {
                    try
                    {
                        // UriBuilder adds the http scheme to a Link written without one, so
                        // "host/page" opens as an http address.
                        link = new UriBuilder(Link).ToString();
                    }
                    catch (UriFormatException) {}
                }
                else if (null != Mail)
                {
                    link = "mailto:" + Mail;
                }

                if (null != link)
                {
                    try
                    {
                        var uri = new UriBuilder(link);
                        // UseShellExecute lets the default browser or mail client handle the
                        // address; any failure to start it is swallowed.
                        Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                    }
                    catch {}
                }
            }
        }
    }
}
