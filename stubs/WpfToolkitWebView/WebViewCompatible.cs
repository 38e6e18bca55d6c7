// Stand-in for Microsoft.Toolkit.Wpf.UI.Controls.WebViewCompatible: the members Ellevo.Windows.Controls.Data calls, hosting a WebView2.
using System;
using System.Windows.Controls;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    public class WebViewCompatible : ContentControl, IDisposable
    {
        private readonly WebView2 _webView = new WebView2();

        public WebViewCompatible()
        {
            Content = _webView;
            _webView.NavigationStarting += (s, e) =>
            {
                var args = new WebViewControlNavigationStartingEventArgs(new Uri(e.Uri));
                NavigationStarting?.Invoke(this, args);
                e.Cancel = args.Cancel;
            };
        }

        public event EventHandler<WebViewControlNavigationStartingEventArgs> NavigationStarting;

        public void Navigate(string source) => _webView.Source = new Uri(source);

        public void Dispose() => _webView.Dispose();
    }
}
