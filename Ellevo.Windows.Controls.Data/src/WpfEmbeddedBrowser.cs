/*
 * Carries out an OIDC sign-in inside a WPF window by implementing IdentityModel's IBrowser.
 * InvokeAsync tries a WebView2 window first and falls back to the WebViewCompatible control on any
 * failure other than caller cancellation. Each variant navigates to the start URL and finishes
 * when a navigation begins with the end URL; a semaphore links that event handler to the awaiting
 * method. The redirect check reads the options of the latest call from a field.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using IdentityModel.OidcClient.Browser;

using Microsoft.Toolkit.Wpf.UI.Controls;
using Microsoft.Web.WebView2.Wpf;

using QuadeRex;

namespace Ellevo.Windows.Controls.Data;

public class WpfEmbeddedBrowser : IBrowser {
    private BrowserOptions? _options;
    private Window _factory() => new Window {
        Width = 1300,
        Height = 600,
        Title = "Sign In",
        WindowStartupLocation = WindowStartupLocation.CenterScreen
    };

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default) {
        try {
            return await InvokeAsync_WebView(options, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        }
        catch {
            return await InvokeAsync_WebViewCompatible(options, cancellationToken);
        }
    }

    public async Task<BrowserResult> InvokeAsync_WebView(BrowserOptions options, CancellationToken cancellationToken = default) {
        _options = options;
        SemaphoreSlim signal = new(0, 1);
        // Stays Timeout unless the redirect handler replaces it, so closing the window by hand
        // yields a Timeout result.
        var result = new BrowserResult { ResultType = BrowserResultType.Timeout };
        Window signinWindow = _factory();
        var webView = new WebView2();
        // Release only happens while the count is zero, because the redirect handler may already
        // have released, and a second Release on a semaphore with a maximum of 1 throws.
        signinWindow.Closing += (s, e) => {
            webView.Dispose();
            if (signal.CurrentCount == 0) signal.Release();
        };
        webView.NavigationStarting += (s, e) => {
            if (IsBrowserNavigatingToRedirectUri(new Uri(e.Uri))) {
                // The redirect navigation is cancelled so the page is never loaded; its full
                // absolute URL, query included, becomes the response.
                e.Cancel = true;
                result = new BrowserResult { ResultType = BrowserResultType.Success, Response = new Uri(e.Uri).AbsoluteUri };
                signal.Release();
            }
        };
        signinWindow.Content = webView;
        signinWindow.Show();
        try {
            // Creation properties must be set before EnsureCoreWebView2Async; the shared user data
            // folder is where autofill and saved passwords are stored.
            webView.CreationProperties = new CoreWebView2CreationProperties() { UserDataFolder = MvEnvironment.UserDataFolder };
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;
            webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
            webView.CoreWebView2.Navigate(_options.StartUrl);
        }
        catch (Exception ex) {
            signinWindow.Close();
            throw ex;
        }
        try {
            await signal.WaitAsync(cancellationToken);
        }
        finally {
            // Closing in finally removes the window after success, a manual close or cancellation
            // alike.
            signinWindow.Close();
        }
        return result;
    }

    public async Task<BrowserResult> InvokeAsync_WebViewCompatible(BrowserOptions options, CancellationToken cancellationToken = default) {
        _options = options;
        SemaphoreSlim signal = new(0, 1);
        // Here the default is UserCancel, so closing the window before the redirect reports a
        // cancelled sign-in.
        var result = new BrowserResult { ResultType = BrowserResultType.UserCancel };
        Window signinWindow = _factory();
        var webView = new WebViewCompatible();
        signinWindow.Closing += (s, e) => {
            webView?.Dispose(); // have to dispose it since it delives a new window handle
            signal.Release();
        };
        signinWindow.Content = webView;
        signinWindow.Show();
        webView.NavigationStarting += (object sender, Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT.WebViewControlNavigationStartingEventArgs e) => {
            if (IsBrowserNavigatingToRedirectUri(new Uri(e.Uri.ToString()))) {
                result = new BrowserResult { ResultType = BrowserResultType.Success, Response = new Uri(e.Uri.ToString()).AbsoluteUri };
                signal.Release();
                signinWindow.Close();
            }
        };
        webView.Navigate(options.StartUrl);
        try {
            await signal.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) {
            signinWindow.Close();
            throw;
        }
        return result;
    }

    /// <summary>
    /// A plain string prefix test of the absolute URI against EndUrl, using the options stored by
    /// the latest call.
    /// </summary>
    private bool IsBrowserNavigatingToRedirectUri(Uri uri) => uri.AbsoluteUri.StartsWith(_options.EndUrl);

}
