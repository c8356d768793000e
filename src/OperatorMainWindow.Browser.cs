using System.Windows;
using GarviRia.Operator.Helpers;
using GarviRia.Operator.UI.Browser;
using Microsoft.Web.WebView2.Wpf;

namespace GarviRia.Operator.UI;

/// <summary>The main window's in-app browser: one window with a WebView2 on the direct (VIP) profile.</summary>
public partial class OperatorMainWindow
{
    private Window? _browserWindow;
    private WebView2? _browserView;
    private Task? _browserReady;

    /// <summary>
    /// Opens url in the in-app browser, creating its window on first use and reusing it after.
    /// bringToFront activates the window (the operator asked for the link, e.g. a media retry);
    /// otherwise it opens without taking the focus from the chat.
    /// </summary>
    public async void OpenInAppBrowser(string url, bool bringToFront)
    {
        try
        {
            if (_browserWindow == null)
            {
                var view = new WebView2();
                var win = new Window
                {
                    Title = Title,
                    Owner = this,
                    Width = 1100,
                    Height = 760,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = DarkWindowChrome.BgBrush,
                    ShowActivated = bringToFront,
                    Content = view,
                };
                DarkWindowChrome.Apply(win);
                win.Closed += (_, _) =>
                {
                    if (_browserWindow != win) return;
                    _browserWindow = null;
                    _browserView = null;
                    _browserReady = null;
                    view.Dispose();
                };
                _browserWindow = win;
                _browserView = view;
                _browserReady = InitBrowserAsync(view);
                win.Show();
            }
            else if (bringToFront)
            {
                if (_browserWindow.WindowState == WindowState.Minimized)
                    _browserWindow.WindowState = WindowState.Normal;
                _browserWindow.Activate();
            }

            var target = _browserView!;
            await _browserReady!.ConfigureAwait(true);
            // The window may have been closed while the profile was starting.
            if (target != _browserView) return;
            target.CoreWebView2.Navigate(url);
        }
        catch (Exception ex)
        {
            // A browser that failed to start is closed, so the next call tries again.
            if (_browserReady is { IsFaulted: true })
                _browserWindow?.Close();
            MessageBox.Show(this, Loc.Get("StrBrowserRuntimeMissing") + "\n" + ex.Message,
                Loc.Get("StrErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static async Task InitBrowserAsync(WebView2 view)
    {
        var env = await BrowserEnvironment.GetVipAsync().ConfigureAwait(true);
        await view.EnsureCoreWebView2Async(env).ConfigureAwait(true);
    }
}
