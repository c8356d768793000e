/*
 * Hosts an embedded WebView2 player pane for the URL held in the PageUrl dependency property.
 * Changes to PageUrl or to visibility drive LoadAsync, which initializes WebView2 on first use,
 * attaches navigation guards once, picks a play target and navigates. Hiding or unloading calls
 * TearDown, which blanks the page. A generation counter, _loadGen, is bumped by every load,
 * teardown and pop-out, so a load suspended at an await stops once something newer has started.
 * The toolbar buttons either open the URL externally or hand playback to a LinkEmbedWindow
 * pop-out, and the pane reloads when that window closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GarviRia.Operator.UI.Browser;

public partial class LinkEmbedView : UserControl
{
    /// <summary>
    /// Changing the value calls OnPageUrlChanged, which reloads only while the control is visible.
    /// </summary>
    public static readonly DependencyProperty PageUrlProperty =
        DependencyProperty.Register(nameof(PageUrl), typeof(string), typeof(LinkEmbedView),
            new PropertyMetadata(null, OnPageUrlChanged));

    public string? PageUrl
    {
        get => (string?)GetValue(PageUrlProperty);
        set => SetValue(PageUrlProperty, value);
    }

    /// <summary>
    /// Raised on the UI thread whenever the page asks for a context menu; the built-in menu is
    /// suppressed, so the host can show its own.
    /// </summary>
    public event EventHandler? HostContextMenuRequested;

    /// <summary>
    /// Set once WebView2 is initialized and handlers are attached, so later loads skip
    /// initialization.
    /// </summary>
    private bool _ready;
    private bool _handlersAttached;
    /// <summary>
    /// True only if the local player host mapping succeeded; ResolvePlayTarget uses the local
    /// player page only then.
    /// </summary>
    private bool _virtualHostMapped;
    /// <summary>
    /// The URL last navigated to. An unforced load of the same URL is skipped, and clearing this
    /// lets the next load proceed.
    /// </summary>
    private string _loadedUrl = "";
    /// <summary>
    /// The YouTube id taken from the current URL, or empty; it selects the play target and limits
    /// which navigations are allowed.
    /// </summary>
    private string _lockedVideoId = "";
    /// <summary>
    /// Each load takes the next value, and any code that increments it invalidates loads still
    /// awaiting.
    /// </summary>
    private int _loadGen;
    private LinkEmbedWindow? _popout;

    public LinkEmbedView()
    {
        InitializeComponent();

        // Hiding blanks the player so nothing keeps playing offscreen; becoming visible again
        // forces a reload because TearDown cleared _loadedUrl.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
                TearDown();
            else if (!string.IsNullOrWhiteSpace(PageUrl))
                _ = LoadAsync(force: true);
        };

        Unloaded += (_, _) =>
        {
            try { _popout?.Close(); } catch { }
            TearDown();
        };
    }

    /// <summary>
    /// While hidden nothing loads here; the IsVisibleChanged handler loads once the control is
    /// shown.
    /// </summary>
    private static void OnPageUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LinkEmbedView v && v.IsVisible)
            _ = v.LoadAsync(force: true);
    }

    /// <summary>
    /// Clips the player to a rounded rectangle of radius 5. The WebView2 is sized explicitly only
    /// when both sides exceed 1, so a collapsed layout doesn't shrink it to zero.
    /// </summary>
    private void PlayerClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        double w = Math.Max(0, PlayerClip.ActualWidth);
        double h = Math.Max(0, PlayerClip.ActualHeight);
        PlayerClip.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, w, h), 5, 5);
        if (w > 1 && h > 1)
        {
            Web.Width = w;
            Web.Height = h;
        }
    }

    private async Task LoadAsync(bool force = false)
    {
        // A URL of only whitespace counts as empty and tears the player down.
        string url = (PageUrl ?? "").Trim();
        if (string.IsNullOrEmpty(url))
        {
            TearDown();
            return;
        }

        if (!IsVisible) return;
        if (!force && url == _loadedUrl) return;

        // After each await below, a changed generation or a hidden control means another load,
        // teardown or pop-out has taken over, so this call returns.
        int gen = ++_loadGen;

        try
        {
            // Announces this pane through ChatPlaybackHub before playing; pop-out windows
            // listening there close when another source starts.
            ChatPlaybackHub.NotifyStarting(this);
            Overlay.Visibility = Visibility.Collapsed;
            Web.Visibility = Visibility.Visible;
            ChromeBar.Visibility = Visibility.Visible;

            if (!_ready)
            {
                var env = await BrowserEnvironment.GetMediaAsync().ConfigureAwait(true);
                if (gen != _loadGen || !IsVisible) return;
                await Web.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                if (gen != _loadGen || !IsVisible) return;
                AttachHandlers();
                _ready = true;
            }

            _lockedVideoId = BrowserEnvironment.TryYouTubeId(url) ?? "";

            // Yielding at Loaded and then Render priority lets pending layout and render work run
            // before ResolvePlayTarget reads actual sizes.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            if (gen != _loadGen || !IsVisible) return;
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            if (gen != _loadGen || !IsVisible) return;

            string play = ResolvePlayTarget(url);
            // Recorded before Navigate, so a repeated unforced call with the same URL returns
            // early.
            _loadedUrl = url;
            Web.CoreWebView2?.Navigate(play);
        }
        catch (Exception ex)
        {
            // An error from a stale load is dropped; only the current load shows the overlay with
            // the exception text.
            if (gen != _loadGen) return;
            Overlay.Visibility = Visibility.Visible;
            TxtOverlay.Text = Loc.Get("StrBrowserRuntimeMissing") + "\n" + ex.Message;
        }
    }

    /// <summary>
    /// Size falls back from PlayerClip to the WebView2 when the clip is not laid out, then floors
    /// at 160x90. A 640.4x359.6 clip gives w=640, h=360, and an unmeasured pane gives 160x90.
    /// Target order: the local player page when an id exists and the host is mapped, then the
    /// no-cookie embed, then BrowserEnvironment's play URL, then the URL itself.
    /// </summary>
    private string ResolvePlayTarget(string url)
    {
        int w = Math.Max(160, (int)Math.Round(PlayerClip.ActualWidth > 1 ? PlayerClip.ActualWidth : Web.ActualWidth));
        int h = Math.Max(90, (int)Math.Round(PlayerClip.ActualHeight > 1 ? PlayerClip.ActualHeight : Web.ActualHeight));
        if (w < 160) w = 400;
        if (h < 90) h = 225;

        if (!string.IsNullOrEmpty(_lockedVideoId) && _virtualHostMapped)
        {
            // Tells the local page shorts=1 for vertical-platform URLs and shorts=0 for all
            // others.
            string vert = VideoPosterHelper.IsVerticalPlatformUrl(url) ? "1" : "0";
            return "https://garviria.player/yt.html?"
                   + "v=" + Uri.EscapeDataString(_lockedVideoId)
                   + "&once=1&shorts=" + vert
                   + "&w=" + w + "&h=" + h;
        }

        if (!string.IsNullOrEmpty(_lockedVideoId))
        {
            // Muted autoplay with controls shown, related videos limited to the same channel and
            // annotations hidden.
            return "https://www.youtube-nocookie.com/embed/" + _lockedVideoId
                 + "?autoplay=1&mute=1&rel=0&modestbranding=1&playsinline=1&controls=1"
                 + "&loop=0&playlist=" + _lockedVideoId
                 + "&cc_load_policy=0&iv_load_policy=3";
        }

        if (BrowserEnvironment.TryGetPlayUrl(url, out var play))
            return play;
        return url;
    }

    private void AttachHandlers()
    {
        // Runs once per WebView2 core; a null core means initialization has not finished yet.
        if (_handlersAttached || Web.CoreWebView2 == null) return;
        var core = Web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        // Failures setting these two are ignored, so the rest of the setup still runs.
        try { core.Settings.IsSwipeNavigationEnabled = false; } catch { }
        try { core.Settings.AreBrowserAcceleratorKeysEnabled = false; } catch { }

        // If mapping throws, _virtualHostMapped stays false and ResolvePlayTarget uses the public
        // embed instead.
        if (!_virtualHostMapped)
        {
            try
            {
                string hostDir = BrowserEnvironment.EnsurePlayerHostFiles();
                core.SetVirtualHostNameToFolderMapping(
                    "garviria.player",
                    hostDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                _virtualHostMapped = true;
            }
            catch { }
        }

        // BeginInvoke raises HostContextMenuRequested after this handler returns, so the host's
        // menu is not opened inside the WebView2 callback.
        core.ContextMenuRequested += (_, e) =>
        {
            e.Handled = true;
            _ = Dispatcher.BeginInvoke(() =>
                HostContextMenuRequested?.Invoke(this, EventArgs.Empty));
        };

        // Pop-ups never open inside the control. The requested URI, else PageUrl, else a watch URL
        // for the locked id goes to the external browser.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            string url = string.IsNullOrEmpty(e.Uri) ? (PageUrl ?? "") : e.Uri!;
            if (string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(_lockedVideoId))
                url = "https://www.youtube.com/watch?v=" + _lockedVideoId;
            if (!string.IsNullOrEmpty(url))
                BrowserEnvironment.OpenExternal(url);
        };

        // Keeps the pane on its video. Blank pages and local player pages pass, Shorts pages for
        // another video are cancelled, and watch pages are cancelled and opened externally,
        // preferring PageUrl. Browse pages are cancelled while an id is locked.
        core.NavigationStarting += (_, e) =>
        {
            string next = e.Uri ?? "";
            if (string.IsNullOrEmpty(next) ||
                next.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                return;

            if (BrowserEnvironment.IsOurPlayerHost(next))
                return;

            if (next.Contains("/shorts/", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(_lockedVideoId)
                && !next.Contains(_lockedVideoId, StringComparison.Ordinal))
            {
                e.Cancel = true;
                return;
            }

            if (BrowserEnvironment.IsYouTubeWatchNavigation(next))
            {
                e.Cancel = true;
                BrowserEnvironment.OpenExternal(string.IsNullOrWhiteSpace(PageUrl) ? next : PageUrl!);
                return;
            }

            if (!string.IsNullOrEmpty(_lockedVideoId) &&
                BrowserEnvironment.IsYouTubeBrowseNavigation(next, _lockedVideoId))
            {
                e.Cancel = true;
            }
        };

        // Calls the page's play function five times, 200, 400, 600, 800 and 1000 ms apart (3 s in
        // all), because the player may not exist yet. Script errors are caught in the page, and
        // failed calls are caught here.
        core.NavigationCompleted += async (_, e) =>
        {
            if (!e.IsSuccess || !IsVisible) return;
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    await Task.Delay(200 + i * 200).ConfigureAwait(true);
                    if (!IsVisible) break;
                    await core.ExecuteScriptAsync(
                        "try{if(window.forcePlay)window.forcePlay();" +
                        "else if(window.player&&player.playVideo){player.playVideo();player.unMute();}}catch(ex){}");
                }
                catch { }
            }
        };

        _handlersAttached = true;
    }

    private void TearDown()
    {
        // Bumping the generation makes any load waiting on an await give up.
        _loadGen++;
        _loadedUrl = "";
        _lockedVideoId = "";
        try
        {
            if (Web.CoreWebView2 != null)
                Web.CoreWebView2.Navigate("about:blank");
            Web.Visibility = Visibility.Collapsed;
            ChromeBar.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    private void BtnExternal_Click(object sender, RoutedEventArgs e) => OpenExternal();

    private void BtnWindowed_Click(object sender, RoutedEventArgs e) => OpenPopout(false);

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => OpenPopout(true);

    private void OpenExternal()
    {
        // When PageUrl is empty, falls back to a watch URL built from the locked id.
        string url = (PageUrl ?? "").Trim();
        if (string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(_lockedVideoId))
            url = "https://www.youtube.com/watch?v=" + _lockedVideoId;
        if (!string.IsNullOrEmpty(url))
            BrowserEnvironment.OpenExternal(url);
    }

    private void OpenPopout(bool fullscreen)
    {
        string url = (PageUrl ?? "").Trim();
        if (string.IsNullOrEmpty(url)) return;

        // The pane is blanked and _loadedUrl cleared so that only the pop-out plays and closing it
        // reloads the pane. The generation is bumped after the previous pop-out closes, so the
        // pane reload its Closed handler started is abandoned instead of playing beside the new one.
        try { _popout?.Close(); } catch { }
        try { Web.CoreWebView2?.Navigate("about:blank"); } catch { }
        _loadedUrl = "";
        _loadGen++;

        string title = "";
        // Reads a LinkTitle string property by reflection, so any DataContext type works; a
        // missing or non-string property gives an empty title.
        if (DataContext is { } ctx)
            title = ctx.GetType().GetProperty("LinkTitle")?.GetValue(ctx) as string ?? "";

        // Vertical-platform URLs get a portrait 294x504 window, others 630x364.
        bool vertical = VideoPosterHelper.IsVerticalPlatformUrl(url);
        var win = new LinkEmbedWindow(url, title, fullscreen)
        {
            Owner = Window.GetWindow(this),
            Width = vertical ? 294 : 630,
            Height = vertical ? 504 : 364,
        };
        _popout = win;
        // The reload started here is the one the next OpenPopout abandons by bumping the
        // generation.
        win.Closed += (_, _) =>
        {
            _popout = null;
            if (IsVisible && !string.IsNullOrEmpty(PageUrl))
                _ = LoadAsync(force: true);
        };
        win.Show();
    }
}
