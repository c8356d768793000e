/*
 * Shows a link in its own WebView2 window, optionally fullscreen, and closes itself when another
 * player announces playback through ChatPlaybackHub. The Loaded handler runs StartAsync, which
 * hooks the hub, announces this window, initializes WebView2 and maps the local player host. It
 * then navigates to the local player page when the URL has a YouTube id, or to the raw URL
 * otherwise. Entering fullscreen saves the window style, state and resize mode, and ExitFullscreen
 * restores them. Closed unhooks the hub and blanks the page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarviRia.Operator.UI.Browser;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GarviRia.Operator.UI.Browser;

public partial class LinkEmbedWindow : Window
{
    /// <summary>
    /// Trimmed in the constructor; null becomes empty.
    /// </summary>
    private readonly string _pageUrl;
    private readonly bool _startFullscreen;

    /// <summary>
    /// Window settings saved by EnterFullscreen for ExitFullscreen to restore; _chromeHidden marks
    /// fullscreen as active.
    /// </summary>
    private WindowStyle _savedStyle;
    private WindowState _savedState;
    private ResizeMode _savedResize;
    private bool _chromeHidden;
    /// <summary>
    /// Guards against subscribing twice and against unsubscribing when not subscribed.
    /// </summary>
    private bool _hubHooked;

    public LinkEmbedWindow(string pageUrl, string title, bool fullscreen)
    {
        InitializeComponent();
        _pageUrl = pageUrl?.Trim() ?? "";
        _startFullscreen = fullscreen;
        // An empty or whitespace title falls back to "YouTube".
        Title = string.IsNullOrWhiteSpace(title) ? "YouTube" : title.Trim();
        TxtTitle.Text = Title;

        Loaded += async (_, _) => await StartAsync();
        // Escape only exits fullscreen; in a normal window the key is left unhandled.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _chromeHidden)
            {
                ExitFullscreen();
                e.Handled = true;
            }
        };
        Closed += (_, _) =>
        {
            // Unhooking keeps the static hub from holding and calling this closed window.
            UnhookHub();
            try { Web.CoreWebView2?.Navigate("about:blank"); } catch { }
        };
    }

    private void HookHub()
    {
        if (_hubHooked) return;
        ChatPlaybackHub.PlaybackStarting += OnHubPlaybackStarting;
        _hubHooked = true;
    }

    private void UnhookHub()
    {
        if (!_hubHooked) return;
        ChatPlaybackHub.PlaybackStarting -= OnHubPlaybackStarting;
        _hubHooked = false;
    }

    /// <summary>
    /// Ignores this window's own announcement. The close is queued with BeginInvoke rather than
    /// done while the hub is still raising its event.
    /// </summary>
    private void OnHubPlaybackStarting(object? source)
    {
        if (source == this) return;
        _ = Dispatcher.BeginInvoke(new Action(Close));
    }

    private async Task StartAsync()
    {
        HookHub();
        // The hub is hooked first, so this announcement reaches the window itself and is dropped
        // by the source check.
        ChatPlaybackHub.NotifyStarting(this);
        try
        {
            var env = await BrowserEnvironment.GetMediaAsync().ConfigureAwait(true);
            await Web.EnsureCoreWebView2Async(env).ConfigureAwait(true);
            var core = Web.CoreWebView2!;
            core.Settings.IsStatusBarEnabled = false;
            try { core.Settings.IsSwipeNavigationEnabled = false; } catch { }
            string hostDir = BrowserEnvironment.EnsurePlayerHostFiles();
            try
            {
                core.SetVirtualHostNameToFolderMapping(
                    "garviria.player",
                    hostDir,
                    CoreWebView2HostResourceAccessKind.Allow);
            }
            catch { }
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (!string.IsNullOrEmpty(e.Uri))
                    BrowserEnvironment.OpenExternal(e.Uri);
            };
            string? vid = BrowserEnvironment.TryYouTubeId(_pageUrl);
            // The local page gets only the id and once=1; URLs without an id load unchanged.
            string play = vid is null
                ? _pageUrl
                : ("https://garviria.player/yt.html?v=" + Uri.EscapeDataString(vid) + "&once=1");
            core.Navigate(play);

            if (_startFullscreen)
                EnterFullscreen();
        }
        catch (Exception ex)
        {
            // Any setup failure is reported in a message box, and the window stays open.
            MessageBox.Show(ex.Message, "Player", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        if (_chromeHidden) ExitFullscreen(); else EnterFullscreen();
    }

    private void BtnExternal_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_pageUrl))
            BrowserEnvironment.OpenExternal(_pageUrl);
    }

    private void EnterFullscreen()
    {
        if (_chromeHidden) return;
        _savedStyle = WindowStyle;
        _savedState = WindowState;
        _savedResize = ResizeMode;
        TitleBar.Visibility = Visibility.Collapsed;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        _chromeHidden = true;
    }

    private void ExitFullscreen()
    {
        if (!_chromeHidden) return;
        TitleBar.Visibility = Visibility.Visible;
        WindowStyle = _savedStyle;
        ResizeMode = _savedResize;
        // Entering fullscreen always maximizes, so a window that was maximized before comes back
        // as Normal.
        WindowState = _savedState == WindowState.Maximized
            ? WindowState.Normal
            : _savedState;
        _chromeHidden = false;
    }
}
