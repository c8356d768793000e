/*
 * Plays one chat attachment, audio or video, inline in a chat list and loads it lazily. Setting
 * FileRel or FileName resets the control. When the control scrolls near the visible area,
 * PrepareAsync gets a local copy through the static ResolveLocalPath hook and then, for video, a
 * poster, size and duration. A click runs StartPlaybackAsync. Video plays in a muted MediaElement
 * with sound from a separate NAudio chain, audio plays through NAudio alone, and an FFmpeg session
 * takes over when the MediaElement fails or never opens. The counter _gen voids async work that a
 * stop, source change or retry has superseded, and the static _active field keeps only one
 * instance playing at a time.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarviRia.Operator.Video;
using NAudio.Wave;

namespace GarviRia.Operator.UI;

public partial class ChatMediaPlayer : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The instance that last started playback, across all instances. The static constructor and
    /// StopOthers stop it when another one starts, and StopPlayback clears it only when it still
    /// points at this instance.
    /// </summary>
    private static ChatMediaPlayer? _active;
    private const double MaxVideoW = 280;
    private const double MaxVideoH = 400;
    private const double CornerR = 8;

    /// <summary>
    /// Host hook that turns FileRel and FileName into a local file path. While it is null,
    /// SyncPrefetchToViewport, PrepareAsync, StartPlaybackAsync and OpenPopoutAsync return early.
    /// The task it returns is kept in _resolveTask so overlapping callers share one resolve.
    /// </summary>
    public static System.Func<string, string?, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>>? ResolveLocalPath { get; set; }
    /// <summary>
    /// Synchronous cache lookup used only by SyncPrefetchToViewport. A hit that exists on disk
    /// becomes _localPath, so EnsureLocalAsync can return at once and no spinner is shown.
    /// </summary>
    public static System.Func<string, string?, string?>? TryGetCachedPath { get; set; }
    /// <summary>
    /// Called only by RetryLoadAsync, after RequestForceResolve succeeds and before the caches on
    /// this control are cleared.
    /// </summary>
    public static System.Action<string, string?>? InvalidateLocalPath { get; set; }
    /// <summary>
    /// Called when the operator retries a failed media load.
    /// </summary>
    public static System.Func<ChatMediaPlayer, System.Threading.Tasks.Task>? RequestForceResolve { get; set; }

    /// <summary>
    /// A change to this property or to FileName goes through OnSourceChanged, which fully resets
    /// playback, poster and cached path.
    /// </summary>
    public static readonly DependencyProperty FileRelProperty =
        DependencyProperty.Register(nameof(FileRel), typeof(string), typeof(ChatMediaPlayer),
            new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty FileNameProperty =
        DependencyProperty.Register(nameof(FileName), typeof(string), typeof(ChatMediaPlayer),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// Switches the layout between the compact audio bar and the sized video box; see ApplyMode.
    /// </summary>
    public static readonly DependencyProperty IsVideoProperty =
        DependencyProperty.Register(nameof(IsVideo), typeof(bool), typeof(ChatMediaPlayer),
            new PropertyMetadata(false, OnIsVideoChanged));

    /// <summary>
    /// Only has an effect in video mode, where it picks the box size and the stretch used by
    /// ApplyVideoBoxSize and ApplyStretchMode.
    /// </summary>
    public static readonly DependencyProperty PreferPortraitProperty =
        DependencyProperty.Register(nameof(PreferPortrait), typeof(bool), typeof(ChatMediaPlayer),
            new PropertyMetadata(false, OnPreferPortraitChanged));

    /// <summary>
    /// Runs only while playing (SetPlayingUi starts and stops it). Every 250 ms it calls
    /// UpdateProgress, which also pulls the NAudio track back toward the video position.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// True while the seek thumb is held down. It keeps UpdateProgress from overwriting the value
    /// being dragged.
    /// </summary>
    private bool _seeking;
    private bool _playing;
    private bool _mediaReady;
    private bool _busy;
    /// <summary>
    /// Set on the full-load path of StartPlaybackAsync. MediaOpened, MediaFailed, the NAudio path
    /// or the FFmpeg fallback clear it. WatchOpenTimeoutAsync acts only if it is still set.
    /// </summary>
    private bool _awaitingOpen;
    /// <summary>
    /// Set when the user clicks play before the file is local. PrepareAsync starts playback when it
    /// finishes, and the glyph shows "…" meanwhile.
    /// </summary>
    private bool _playWhenReady;
    /// <summary>Set while <see cref="PrepareAsync"/> runs (startup prefetch or click while downloading). Thumbnails are prefetched automatically; playback starts from local file.</summary>
    private bool _prepareRunning;
    /// <summary>
    /// Keeps repeated scroll and size events from starting another prepare. Failures, source
    /// changes and retries clear it so a later prefetch can run again.
    /// </summary>
    private bool _prefetchStarted;
    private string? _localPath;
    private System.Threading.Tasks.Task<string>? _resolveTask;
    /// <summary>
    /// Generation counter, raised by StopPlayback and RetryLoadAsync. Async methods capture it
    /// before awaiting and drop their results if it has changed.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Natural video size. Zero means unknown, and ApplyVideoBoxSize then falls back to the
    /// reference sizes.
    /// </summary>
    private int _naturalW;
    private int _naturalH;
    private MediaPlayWindow? _popout;
    private System.Windows.Media.RectangleGeometry? _rootClip;
    private ScrollViewer? _hostScroll;
    private bool _scrollHooked;
    /// <summary>
    /// Current overlay state. SetLoadUi is the only writer, and SetPlayingUi and SyncVideoChrome
    /// read it.
    /// </summary>
    private LoadUiState _loadUi = LoadUiState.Idle;
    /// <summary>
    /// Error code shown in the overlay. SetLoadUi defaults it to 9 when no positive code is given.
    /// </summary>
    private int _lastErrorCode;

    /// <summary>Routs audio through mixer gain (MediaElement.Volume can be ignored while <see cref="MediaElement.IsMuted"/>).</summary>
    private NAudio.Wave.WaveOutEvent? _waveOut;
    /// <summary>
    /// Second half of the NAudio chain: a Media Foundation reader feeding a VolumeSampleProvider
    /// feeding a WaveOutEvent. StopAudioEngine disposes it all at once.
    /// </summary>
    private NAudio.Wave.WaveStream? _audioStream;
    private NAudio.Wave.SampleProviders.VolumeSampleProvider? _volumeProvider;
    /// <summary>
    /// While true, the MediaElement is held muted and ApplyVolume sends the gain to _volumeProvider
    /// instead.
    /// </summary>
    private bool _naudioOwnsSound;
    /// <summary>
    /// File the NAudio chain was opened on. MediaOpened and StartPlaybackAsync prefer it to
    /// _localPath when restarting sound. StopAudioEngine clears it.
    /// </summary>
    private string? _audioSourcePath;
    /// <summary>
    /// SyncAudioToVideo does nothing before this time, which is set 900 ms after a gain chain
    /// starts.
    /// </summary>
    private DateTime _audioSyncReadyAt = DateTime.MinValue;
    /// <summary>
    /// Fallback decoder session. While _ffmpegActive is set, frames are drawn into ImgPoster, the
    /// MediaElement is collapsed and the popout buttons are hidden.
    /// </summary>
    private FFmpegMp4Playback? _ffmpeg;
    private bool _ffmpegActive;

    /// <summary>
    /// Subscribes once for the whole type. When any instance announces playback, the previous
    /// active one is stopped without a source reset, so its local path, poster and size survive for
    /// a quick replay.
    /// </summary>
    static ChatMediaPlayer()
    {
        ChatPlaybackHub.PlaybackStarting += source =>
        {
            if (_active != null && !ReferenceEquals(_active, source))
                _active.StopPlayback(false);
        };
    }

    public ChatMediaPlayer()
    {
        // ApplyVolume runs right after the XAML loads so the MediaElement starts at the slider's
        // gain. ApplyMode then lays out the default audio mode.
        InitializeComponent();
        ApplyVolume();
        _tick.Tick += (_, _) => UpdateProgress();
        // Becoming visible, for example when a collapsed parent opens, is one of the triggers for
        // lazy prefetch.
        IsVisibleChanged += (_, _) => SyncPrefetchToViewport();
        ApplyMode();
        RefreshTitle();
    }

    public string? FileRel
    {
        get => (string?)GetValue(FileRelProperty);
        set => SetValue(FileRelProperty, value);
    }

    public string? FileName
    {
        get => (string?)GetValue(FileNameProperty);
        set => SetValue(FileNameProperty, value);
    }

    public bool IsVideo
    {
        get => (bool)GetValue(IsVideoProperty);
        set => SetValue(IsVideoProperty, value);
    }

    public bool PreferPortrait
    {
        get => (bool)GetValue(PreferPortraitProperty);
        set => SetValue(PreferPortraitProperty, value);
    }

    /// <summary>Linear gain from slider: 0–1 → 0–2 (up to about +6 dB boost).</summary>
    private double VolumeGain => Math.Clamp(VolumeBar.Value, 0.0, 1.0) * 2.0;

    /// <summary>
    /// Any source change resets everything. Prefetch runs here only when the control is already
    /// loaded, because the viewport test needs layout; otherwise the Loaded handler starts it.
    /// </summary>
    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ChatMediaPlayer p) return;
        p.StopPlayback(resetSource: true);
        p.RefreshTitle();
        if (p.IsLoaded) p.SyncPrefetchToViewport();
    }

    /// <summary>
    /// Relays out for the new mode and may start a prefetch, since the viewport test depends on the
    /// new size.
    /// </summary>
    private static void OnIsVideoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ChatMediaPlayer p)
        {
            p.ApplyMode();
            if (p.IsLoaded) p.SyncPrefetchToViewport();
        }
    }

    /// <summary>
    /// Reapplies the box using the last known natural size. With 0×0 it uses a reference size.
    /// </summary>
    private static void OnPreferPortraitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ChatMediaPlayer p && p.IsVideo)
        {
            p.ApplyStretchMode();
            p.ApplyVideoBoxSize(p._naturalW, p._naturalH);
        }
    }

    /// <summary>
    /// Prefetch waits for ContextIdle so layout has placed the control and IsRoughlyInViewport sees
    /// real sizes and a real transform. The IsLoaded check covers an unload that happens first.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        HookHostScroll();
        UpdateRootClip();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsLoaded) return;
            SyncPrefetchToViewport();
        }), DispatcherPriority.ContextIdle);
    }

    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateRootClip();
        SyncPrefetchToViewport();
    }

    /// <summary>
    /// Closes the popout along with the control and fully stops, releasing the NAudio and FFmpeg
    /// resources.
    /// </summary>
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        UnhookHostScroll();
        try { _popout?.Close(); } catch { }
        _popout = null;
        StopPlayback(resetSource: true);
    }

    /// <summary>
    /// Idempotent. If no ScrollViewer is found yet, a later call, or the lazy lookup in
    /// IsRoughlyInViewport, can still find one.
    /// </summary>
    private void HookHostScroll()
    {
        if (_scrollHooked) return;
        _hostScroll = FindAncestorScrollViewer(this);
        if (_hostScroll == null) return;
        _hostScroll.ScrollChanged += HostScroll_ScrollChanged;
        _scrollHooked = true;
    }

    private void UnhookHostScroll()
    {
        if (!_scrollHooked || _hostScroll == null) return;
        _hostScroll.ScrollChanged -= HostScroll_ScrollChanged;
        _hostScroll = null;
        _scrollHooked = false;
    }

    /// <summary>
    /// Ignores changes that are only horizontal, since only vertical movement can bring the control
    /// into view.
    /// </summary>
    private void HostScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange == 0 && e.ViewportHeightChange == 0 && e.ExtentHeightChange == 0) return;
        SyncPrefetchToViewport();
    }

    /// <summary>
    /// Gate for lazy loading. It starts at most one prepare, and only once the control is loaded,
    /// has a source and a resolver, and lies in or near the viewport. A cache hit sets _localPath
    /// so no spinner appears; otherwise the spinner shows at once, before the async work yields.
    /// </summary>
    private void SyncPrefetchToViewport()
    {
        if (!IsLoaded || string.IsNullOrEmpty(FileRel) || ResolveLocalPath == null) return;
        if (_prefetchStarted || _prepareRunning) return;
        if (!IsRoughlyInViewport()) return;

        var cached = TryGetCachedPath?.Invoke(FileRel, FileName);
        if (string.IsNullOrEmpty(cached) || !File.Exists(cached))
            SetLoadUi(LoadUiState.Loading);
        else
            _localPath = cached;

        _ = PrepareAsync();
    }

    /// <summary>
    /// Maps the control's bounds into the host ScrollViewer's coordinates and tests them against
    /// the viewport widened by 80 on every side. With a 400-high viewport, the band runs from -80
    /// to 480, so a control whose top is at 470 counts. With no ScrollViewer it returns true; if
    /// the transform throws, it returns false.
    /// </summary>
    private bool IsRoughlyInViewport()
    {
        if (!IsLoaded || !IsVisible || ActualHeight < 1 || ActualWidth < 1) return false;
        _hostScroll ??= FindAncestorScrollViewer(this);
        if (_hostScroll == null) return true;
        try
        {
            var bounds = TransformToAncestor(_hostScroll).TransformBounds(new Rect(0, 0, ActualWidth, ActualHeight));
            var viewport = new Rect(-80, -80, _hostScroll.ViewportWidth + 160, _hostScroll.ViewportHeight + 160);
            return bounds.IntersectsWith(viewport);
        }
        catch
        {
            return false;
        }
    }

    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject? start)
    {
        // Starts at the control itself and walks visual parents until the first ScrollViewer or
        // the root.
        DependencyObject? c = start;
        while (c != null)
        {
            if (c is ScrollViewer sv) return sv;
            c = VisualTreeHelper.GetParent(c);
        }
        return null;
    }

    /// <summary>
    /// Keeps a rounded clip matching the border's current size. It skips unmeasured sizes and
    /// reuses a single geometry after the first call.
    /// </summary>
    private void UpdateRootClip()
    {
        var w = RootBorder.ActualWidth;
        var h = RootBorder.ActualHeight;
        if (w <= 0 || h <= 0) return;

        if (_rootClip == null)
        {
            _rootClip = new System.Windows.Media.RectangleGeometry { RadiusX = CornerR, RadiusY = CornerR };
            RootBorder.Clip = _rootClip;
        }
        else
        {
            _rootClip.RadiusX = CornerR;
            _rootClip.RadiusY = CornerR;
        }
        _rootClip.Rect = new Rect(0, 0, w, h);
    }

    /// <summary>
    /// In audio mode the MediaElement is shrunk to 0×0 and hidden but can still play sound, and the
    /// control gets a 200–320 flexible width. In video mode the size comes from ApplyVideoBoxSize.
    /// The load state is reapplied so the video or audio overlays match the new mode.
    /// </summary>
    private void ApplyMode()
    {
        VideoHost.Visibility = IsVideo ? Visibility.Visible : Visibility.Collapsed;
        SyncPopoutButtons();
        TxtTitle.Visibility = IsVideo ? Visibility.Collapsed : Visibility.Visible;
        TransportBar.CornerRadius = IsVideo
            ? new CornerRadius(0, 0, CornerR, CornerR)
            : new CornerRadius(CornerR);

        if (!IsVideo)
        {
            Player.Width = 0;
            Player.Height = 0;
            Player.Visibility = Visibility.Hidden;
            Width = double.NaN;
            MinWidth = 200;
            MaxWidth = 320;
            VideoPoster.Visibility = Visibility.Collapsed;
        }
        else
        {
            Player.Visibility = Visibility.Visible;
            Player.ClearValue(WidthProperty);
            Player.ClearValue(HeightProperty);
            MinWidth = 0;
            MaxWidth = MaxVideoW;
            ApplyStretchMode();
            ApplyVideoBoxSize(_naturalW, _naturalH);
            SyncVideoChrome();
        }

        SetLoadUi(_loadUi);
        // The clip update is deferred to Loaded priority so it runs after the new sizes have been
        // measured.
        Dispatcher.BeginInvoke(new Action(UpdateRootClip), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Picks the size to fit. With PreferPortrait it uses the portrait reference unless the natural
    /// size is itself taller than wide. Otherwise it uses the natural size if known, or else the
    /// landscape reference. The result goes to FitBox within 280×400, and MaxWidth is never set
    /// below 280.
    /// </summary>
    private void ApplyVideoBoxSize(int nw, int nh)
    {
        if (!IsVideo) return;

        int w;
        int h;
        if (PreferPortrait)
        {
            w = VideoPosterHelper.PortraitRefW;
            h = VideoPosterHelper.PortraitRefH;
            if (nw > 0 && nh > nw)
            {
                w = nw;
                h = nh;
            }
        }
        else if (nw > 0 && nh > 0)
        {
            w = nw;
            h = nh;
        }
        else
        {
            w = VideoPosterHelper.LandscapeRefW;
            h = VideoPosterHelper.LandscapeRefH;
        }

        var box = VideoPosterHelper.FitBox(w, h, MaxVideoW, MaxVideoH);
        VideoHost.Width = box.Width;
        VideoHost.Height = box.Height;
        Player.Width = box.Width;
        Player.Height = box.Height;
        Width = box.Width;
        MaxWidth = Math.Max(MaxVideoW, box.Width);
        ApplyStretchMode();
        Dispatcher.BeginInvoke(new Action(UpdateRootClip), DispatcherPriority.Loaded);
    }

    private void ApplyStretchMode()
    {
        if (!IsVideo) return;
        // UniformToFill crops to fill the portrait box, while Uniform letterboxes. The poster uses
        // the same mode so it lines up with the video.
        var stretch = PreferPortrait ? Stretch.UniformToFill : Stretch.Uniform;
        Player.Stretch = stretch;
        ImgPoster.Stretch = stretch;
    }

    private void RefreshTitle()
    {
        TxtTitle.Text = PrettyFileName();
    }

    /// <summary>
    /// When the shown name equals the last segment of FileRel, case-insensitively, everything up to
    /// the first underscore is dropped: "ab_clip.mp4" becomes "clip.mp4". A leading or trailing
    /// underscore (index 0 or the last character) leaves the name unchanged.
    /// </summary>
    private string PrettyFileName()
    {
        var name = FileName ?? Path.GetFileName(FileRel ?? "") ?? "";
        if (name.Contains('_') && !string.IsNullOrEmpty(FileRel) &&
            string.Equals(name, Path.GetFileName(FileRel), StringComparison.OrdinalIgnoreCase))
        {
            var i = name.IndexOf('_');
            if (i > 0 && i < name.Length - 1) name = name[(i + 1)..];
        }
        return name;
    }

    /// <summary>
    /// Repeats the hub's check locally, for when the hub event has not reached the previous player.
    /// </summary>
    private void StopOthers()
    {
        if (_active != null && !ReferenceEquals(_active, this))
            _active.StopPlayback(false);
    }

    /// <summary>
    /// Raising _gen first voids pending prepare, resolve and timeout continuations. With
    /// resetSource false (paused by another player), the MediaElement source, local path, poster,
    /// natural size and _mediaReady are kept, so play can resume without reloading. An Error state
    /// is kept; otherwise the state becomes Ready.
    /// </summary>
    private void StopPlayback(bool resetSource)
    {
        _gen++;
        _tick.Stop();
        _playing = false;
        _awaitingOpen = false;
        _playWhenReady = false;
        _prepareRunning = false;
        _resolveTask = null;

        StopAudioEngine();
        StopFfmpeg();
        try { Player.Stop(); } catch { }

        if (resetSource)
        {
            try { Player.Source = null; } catch { }
            Player.Visibility = Visibility.Visible;
            _mediaReady = false;
            _prefetchStarted = false;
            SeekBar.Value = 0;
            TxtTime.Text = "0:00";
            ImgPoster.Source = null;
            _localPath = null;
            _naturalW = 0;
            _naturalH = 0;
        }

        SetPlayingUi(false);
        SyncVideoChrome();
        if (resetSource) SetLoadUi(LoadUiState.Idle);
        else if (_loadUi != LoadUiState.Error) SetLoadUi(LoadUiState.Ready);

        if (ReferenceEquals(_active, this)) _active = null;
    }

    private void SetPlayingUi(bool playing)
    {
        // The play glyphs are left alone under the loading or error overlays, because SetLoadUi
        // writes TxtPlayGlyph for those states.
        _playing = playing;
        if (playing) _tick.Start(); else _tick.Stop();
        if (_loadUi != LoadUiState.Loading && _loadUi != LoadUiState.Error)
        {
            TxtPlayGlyph.Text = playing ? "❚❚" : "▶";
            TxtBigPlay.Text = playing ? "❚❚" : "▶";
        }
    }

    private void SyncPopoutButtons()
    {
        // Popout is offered only for MediaElement video. The click handlers also refuse while
        // FFmpeg is active.
        var show = IsVideo && !_ffmpegActive;
        BtnWindowed.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        BtnFullscreen.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The big play button shows only when paused and no overlay is up. In FFmpeg mode ImgPoster is
    /// the video surface, so it stays visible whenever it holds a frame, even while playing.
    /// </summary>
    private void SyncVideoChrome()
    {
        if (!IsVideo)
        {
            VideoPoster.Visibility = Visibility.Collapsed;
            SyncPopoutButtons();
            return;
        }

        var overlayShown = _loadUi == LoadUiState.Loading || _loadUi == LoadUiState.Error;
        var showBigPlay = !_playing && !overlayShown;
        VideoPoster.Visibility = showBigPlay ? Visibility.Visible : Visibility.Collapsed;
        SyncPopoutButtons();

        if (_ffmpegActive)
        {
            Player.Visibility = Visibility.Collapsed;
            ImgPoster.Visibility = ImgPoster.Source != null ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        if (!_playing && ImgPoster.Source != null)
            ImgPoster.Visibility = Visibility.Visible;
        else
            ImgPoster.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Single setter for the load state. Error stores the given code, or 9; Loading keeps the
    /// previous code; Idle and Ready clear it. Each overlay is chosen by state and by mode.
    /// </summary>
    private void SetLoadUi(LoadUiState state, string? errorDetail = null, int errorCode = 0)
    {
        _loadUi = state;
        _busy = state == LoadUiState.Loading;

        if (state == LoadUiState.Error)
            _lastErrorCode = errorCode > 0 ? errorCode : 9;
        else if (state != LoadUiState.Loading)
            _lastErrorCode = 0;

        var loading = state == LoadUiState.Loading;
        var error = state == LoadUiState.Error;

        BusyOverlay.Visibility = loading && IsVideo ? Visibility.Visible : Visibility.Collapsed;
        AudioBusyOverlay.Visibility = loading && !IsVideo ? Visibility.Visible : Visibility.Collapsed;
        ErrorOverlay.Visibility = error && IsVideo ? Visibility.Visible : Visibility.Collapsed;
        AudioErrorOverlay.Visibility = error && !IsVideo ? Visibility.Visible : Visibility.Collapsed;

        if (error)
        {
            var code = _lastErrorCode > 0 ? _lastErrorCode : 9;
            var caption = MediaLoadErrorCodes.FormatUi(code);
            if (!string.IsNullOrWhiteSpace(errorDetail))
            {
                // The detail is trimmed and cut to 90 characters, then added under the coded
                // caption on both the video and audio labels.
                var d = errorDetail.Trim();
                if (d.Length > 90) d = d[..90];
                caption = $"{caption}\n{d}";
            }
            TxtErrorLabel.Text = caption;
            TxtAudioErrorLabel.Text = caption;
        }

        // The spinners are begun with isControllable true so the later Stop(this) calls can halt
        // them. Any storyboard exception is swallowed so it cannot block the state change.
        try
        {
            if (Resources["SpinnerSpin"] is Storyboard video)
            {
                if (loading && IsVideo)
                    video.Begin(this, true);
                else
                    video.Stop(this);
            }

            if (Resources["AudioSpinnerSpin"] is Storyboard audio)
            {
                if (loading && !IsVideo)
                    audio.Begin(this, true);
                else
                    audio.Stop(this);
            }
        }
        catch { }

        // A pending play-when-ready shows "…" even once loading is over, until playback actually
        // starts.
        if (loading || _playWhenReady)
            TxtPlayGlyph.Text = "…";
        else if (_playing)
            TxtPlayGlyph.Text = "❚❚";
        else
            TxtPlayGlyph.Text = "▶";
        SyncVideoChrome();
    }

    /// <summary>
    /// Clears the open watch and, when a duration is known, sets the seek range with a floor of
    /// 0.001 so the slider never has a zero range. A known video size resizes the box.
    /// </summary>
    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        _awaitingOpen = false;
        SetLoadUi(LoadUiState.Ready);

        if (Player.NaturalDuration.HasTimeSpan)
        {
            SeekBar.Maximum = Math.Max(0.001, Player.NaturalDuration.TimeSpan.TotalSeconds);
            UpdateProgress();
        }

        if (IsVideo && Player.NaturalVideoWidth > 0 && Player.NaturalVideoHeight > 0)
        {
            _naturalW = Player.NaturalVideoWidth;
            _naturalH = Player.NaturalVideoHeight;
            ApplyVideoBoxSize(_naturalW, _naturalH);
        }

        // A video paused or stopped before it opened gets its sound when playback resumes
        // (StartPlaybackAsync), not here.
        if (IsVideo && _playing)
        {
            var mixPath = !string.IsNullOrEmpty(_audioSourcePath) ? _audioSourcePath : _localPath;
            if (_naudioOwnsSound && _waveOut != null)
            {
                SyncAudioToVideo();
                return;
            }
            if (!string.IsNullOrEmpty(mixPath))
                TryStartGainAudio(mixPath, (float)VolumeGain, SafePlayerPosition());
        }
    }

    /// <summary>
    /// Rewinds both the MediaElement and any NAudio stream to the start and leaves them paused, so
    /// the next play starts from zero.
    /// </summary>
    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        try { _waveOut?.Pause(); } catch { }
        try
        {
            Player.Stop();
            Player.Position = TimeSpan.Zero;
        }
        catch { }

        if (_audioStream != null)
        {
            try { _audioStream.Position = 0; } catch { }
        }

        SetPlayingUi(false);
        SyncVideoChrome();
        SeekBar.Value = 0;
        UpdateProgress();
    }

    /// <summary>
    /// For video with a file on disk, it first tries the FFmpeg fallback and returns quietly if
    /// that starts. Otherwise it shows code 4 with the message cut to 80 characters.
    /// </summary>
    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        var detail = e.ErrorException?.Message ?? "MediaFailed";
        _awaitingOpen = false;
        var playbackPath = !string.IsNullOrEmpty(_localPath) ? _localPath : _audioSourcePath;
        if (IsVideo && !string.IsNullOrEmpty(playbackPath) && File.Exists(playbackPath) &&
            TryStartFfmpegPlayback(playbackPath))
            return;

        SetPlayingUi(false);
        TxtTime.Text = "!";
        var shortMsg = detail.Length > 80 ? detail[..80] : detail;
        SetLoadUi(LoadUiState.Error, shortMsg, 4);
    }

    /// <summary>
    /// Reads position and duration from the active engine in order: the FFmpeg session, then the
    /// NAudio stream in audio mode, then the MediaElement. MediaElement video with NAudio sound is
    /// resynced on every tick. Nothing updates while the user drags, and read errors are swallowed.
    /// </summary>
    private void UpdateProgress()
    {
        if (_seeking) return;
        try
        {
            if (IsVideo && _naudioOwnsSound && _playing && !_ffmpegActive)
                SyncAudioToVideo();

            TimeSpan pos;
            TimeSpan dur;
            if (_ffmpegActive && _ffmpeg != null)
            {
                pos = _ffmpeg.Position;
                dur = _ffmpeg.Duration;
            }
            else if (!IsVideo && _audioStream != null)
            {
                pos = _audioStream.CurrentTime;
                dur = _audioStream.TotalTime;
            }
            else
            {
                pos = Player.Position;
                dur = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : TimeSpan.Zero;
            }

            SeekBar.Value = pos.TotalSeconds;
            TxtTime.Text = $"{FormatTime(pos)} / {(dur > TimeSpan.Zero ? FormatTime(dur) : "0:00")}";
        }
        catch { }
    }

    /// <summary>
    /// For example, 75 s shows as "1:15", and 3725 s shows as "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss")
        : t.ToString(@"m\:ss");

    /// <summary>
    /// Position of whichever engine drives the picture, or zero if reading it throws.
    /// </summary>
    private TimeSpan SafePlayerPosition()
    {
        if (_ffmpegActive && _ffmpeg != null)
        {
            try { return _ffmpeg.Position; }
            catch { return TimeSpan.Zero; }
        }

        try { return Player.Position; }
        catch { return TimeSpan.Zero; }
    }

    /// <summary>
    /// The MediaElement always plays muted here. Sound is added in MediaOpened, at the position
    /// reached by then. The captured gen ties the 8 s open watch to this start.
    /// </summary>
    private void StartVideoPlayback(string path, int gen)
    {
        StopAudioEngine();
        StopFfmpeg();
        try { Player.Stop(); } catch { }
        Player.Visibility = Visibility.Visible;
        Player.IsMuted = true;
        Player.Volume = 0;
        Player.Source = new Uri(path, UriKind.Absolute);
        _mediaReady = true;
        _audioSourcePath = path;
        _localPath = path;
        Player.Play();
        SetPlayingUi(true);
        SyncVideoChrome();
        _ = WatchOpenTimeoutAsync(gen);
    }

    /// <summary>
    /// Replaces the MediaElement with an FFmpeg session. Frames arrive through the first callback
    /// into ImgPoster, and the end callback rewinds and resets the controls. The session's size and
    /// duration are adopted, and _awaitingOpen is cleared so the timeout watch stands down. If
    /// anything throws, the session is disposed and the method returns false.
    /// </summary>
    private bool TryStartFfmpegPlayback(string path)
    {
        // A player paused before the fallback stays paused; StartPlaybackAsync resumes it.
        var resume = _playing;
        try
        {
            StopAudioEngine();
            StopFfmpeg();
            try
            {
                Player.Stop();
                Player.Source = null;
            }
            catch { }

            Player.Visibility = Visibility.Collapsed;
            var session = new FFmpegMp4Playback(path, Dispatcher,
                bmp =>
                {
                    ImgPoster.Source = bmp;
                    ImgPoster.Visibility = Visibility.Visible;
                },
                () =>
                {
                    try { _ffmpeg?.Seek(TimeSpan.Zero); }
                    catch { }
                    SetPlayingUi(false);
                    SyncVideoChrome();
                    SeekBar.Value = 0;
                    UpdateProgress();
                });

            _ffmpeg = session;
            _ffmpegActive = true;
            _mediaReady = true;
            _awaitingOpen = false;
            _localPath = path;
            _audioSourcePath = path;

            if (session.VideoWidth > 0 && session.VideoHeight > 0)
            {
                _naturalW = session.VideoWidth;
                _naturalH = session.VideoHeight;
                ApplyVideoBoxSize(_naturalW, _naturalH);
            }
            if (session.Duration > TimeSpan.Zero)
                SeekBar.Maximum = Math.Max(0.001, session.Duration.TotalSeconds);

            // Volume is passed as the full 0–2 gain, since the session plays its own sound.
            if (resume)
            {
                session.Play((float)VolumeGain);
                SetPlayingUi(true);
            }
            SetLoadUi(LoadUiState.Ready);
            SyncVideoChrome();
            UpdateProgress();
            return true;
        }
        catch (Exception)
        {
            StopFfmpeg();
            return false;
        }
    }

    /// <summary>
    /// The field is cleared before Stop and Dispose, so the end callback's _ffmpeg?.Seek finds
    /// nothing to seek while the old session shuts down.
    /// </summary>
    private void StopFfmpeg()
    {
        _ffmpegActive = false;
        var old = _ffmpeg;
        _ffmpeg = null;
        if (old == null) return;
        try { old.Stop(); } catch { }
        try { old.Dispose(); } catch { }
    }

    /// <summary>
    /// Opens a separate Media Foundation reader on the same file just for sound, so a
    /// VolumeSampleProvider can apply gains from 0 to 2. On failure nothing is left open, and the
    /// MediaElement, muted for NAudio when a video starts, gets the sound back.
    /// </summary>
    private bool TryStartGainAudio(string path, float gain, TimeSpan startAt)
    {
        // The previous chain is released first, so at most one WaveOutEvent is open at a time.
        StopAudioEngine();
        try
        {
            _audioStream = new NAudio.Wave.MediaFoundationReader(path);
            // A start position at or beyond the track length is ignored, and the audio starts from
            // zero.
            if (startAt > TimeSpan.Zero && startAt < _audioStream.TotalTime)
            {
                try { _audioStream.CurrentTime = startAt; }
                catch { }
            }

            var sample = _audioStream.ToSampleProvider();
            _volumeProvider = new NAudio.Wave.SampleProviders.VolumeSampleProvider(sample) { Volume = gain };

            _waveOut = new NAudio.Wave.WaveOutEvent { DesiredLatency = 200 };
            _waveOut.PlaybackStopped += WaveOut_PlaybackStopped;
            _waveOut.Init(_volumeProvider);
            _waveOut.Play();
            _audioSourcePath = path;
            _naudioOwnsSound = true;
            // Drift correction waits 900 ms so the start-up delay of the output is not mistaken
            // for drift.
            _audioSyncReadyAt = DateTime.UtcNow.AddMilliseconds(900);

            Player.IsMuted = true;
            Player.Volume = 0;
            return true;
        }
        catch (Exception)
        {
            // After a failure, ApplyVolume sees _naudioOwnsSound as false and unmutes the
            // MediaElement at up to full volume.
            StopAudioEngine();
            _naudioOwnsSound = false;
            ApplyVolume();
            return false;
        }
    }

    /// <summary>
    /// Prefers NAudio, which sets range, state and progress right away. If decoding fails, the
    /// hidden MediaElement plays the file with its own capped volume and the open-timeout watch.
    /// </summary>
    private void StartAudioPlayback(string path)
    {
        if (TryStartGainAudio(path, (float)VolumeGain, TimeSpan.Zero) && _audioStream != null)
        {
            SeekBar.Maximum = Math.Max(0.001, _audioStream.TotalTime.TotalSeconds);
            _mediaReady = true;
            _awaitingOpen = false;
            SetPlayingUi(true);
            SetLoadUi(LoadUiState.Ready);
            UpdateProgress();
            return;
        }

        // Fallback: decode failed
        try { Player.Stop(); } catch { }
        Player.Visibility = Visibility.Hidden;
        _naudioOwnsSound = false;
        ApplyVolume();
        Player.Source = new Uri(path, UriKind.Absolute);
        _mediaReady = true;
        Player.Play();
        SetPlayingUi(true);
        _ = WatchOpenTimeoutAsync(_gen);
    }

    /// <summary>
    /// NAudio may raise this off the UI thread, so it is marshalled to the dispatcher. In audio
    /// mode, a stop within one byte of the stream's end counts as the end of the track: the stream
    /// is rewound and the controls are reset.
    /// </summary>
    private void WaveOut_PlaybackStopped(object? sender, NAudio.Wave.StoppedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_audioStream == null || IsVideo) return;
            if (_audioStream.Position >= Math.Max(0, _audioStream.Length - 1))
            {
                try { _audioStream.Position = 0; } catch { }
                SeekBar.Value = 0;
                SetPlayingUi(false);
                UpdateProgress();
            }
        });
    }

    /// <summary>
    /// Moves the audio only when it is more than 220 ms from the video. With video at 10.0 s, audio
    /// at 10.3 s jumps back to 10.0 s, while audio at 10.1 s is left alone. Positions outside the
    /// audio track are skipped.
    /// </summary>
    private void SyncAudioToVideo()
    {
        if (_ffmpegActive) return;
        if (_audioStream == null || !IsVideo) return;
        if (DateTime.UtcNow < _audioSyncReadyAt) return;
        try
        {
            var pos = SafePlayerPosition();
            if (pos < TimeSpan.Zero) return;
            if (pos >= _audioStream.TotalTime) return;
            if (Math.Abs((_audioStream.CurrentTime - pos).TotalMilliseconds) > 220)
                _audioStream.CurrentTime = pos;
        }
        catch { }
    }

    /// <summary>
    /// After 8 s it acts only if no stop or retry has changed _gen and the media has still not
    /// opened. Video falls back to FFmpeg; otherwise the error is code 6.
    /// </summary>
    private async Task WatchOpenTimeoutAsync(int gen)
    {
        await Task.Delay(8000).ConfigureAwait(true);
        if (gen != _gen || !_awaitingOpen) return;

        _awaitingOpen = false;
        var path = !string.IsNullOrEmpty(_localPath) ? _localPath : _audioSourcePath;
        if (IsVideo && !string.IsNullOrEmpty(path) && File.Exists(path))
        {
            if (TryStartFfmpegPlayback(path))
                return;
        }

        SetLoadUi(LoadUiState.Error, "MediaOpened timeout", 6);
        SetPlayingUi(false);
    }

    private void PausePlayback()
    {
        // NAudio is paused first so sound stops with the picture. The FFmpeg session and the
        // MediaElement are then paused separately.
        try { _waveOut?.Pause(); } catch { }
        if (_ffmpegActive) _ffmpeg?.Pause();
        else
        {
            try { Player.Pause(); } catch { }
        }
        SetPlayingUi(false);
        SyncVideoChrome();
    }

    /// <summary>
    /// PlaybackStopped is detached before Stop, so the stop is not taken for an end of track.
    /// _audioSourcePath is cleared as well, so later restarts fall back to _localPath.
    /// </summary>
    private void StopAudioEngine()
    {
        if (_waveOut != null)
        {
            try
            {
                _waveOut.PlaybackStopped -= WaveOut_PlaybackStopped;
                _waveOut.Stop();
                _waveOut.Dispose();
            }
            catch { }
            _waveOut = null;
        }
        _volumeProvider = null;
        if (_audioStream != null)
        {
            try { _audioStream.Dispose(); } catch { }
            _audioStream = null;
        }
        _naudioOwnsSound = false;
        _audioSourcePath = null;
    }

    private void SeekBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _seeking = true;

    /// <summary>
    /// Applies the dropped thumb position to the active engine. For MediaElement video, the NAudio
    /// stream is moved too so both stay aligned.
    /// </summary>
    private void SeekBar_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var pos = TimeSpan.FromSeconds(SeekBar.Value);
            if (_ffmpegActive && _ffmpeg != null)
                _ffmpeg.Seek(pos);
            else if (!IsVideo && _audioStream != null)
                _audioStream.CurrentTime = pos;
            else
            {
                Player.Position = pos;
                if (_audioStream != null)
                {
                    try { _audioStream.CurrentTime = pos; } catch { }
                }
            }
        }
        catch { }
        _seeking = false;
        UpdateProgress();
    }

    /// <summary>
    /// While dragging, the label shows only the thumb position, without the duration.
    /// </summary>
    private void SeekBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_seeking)
            TxtTime.Text = FormatTime(TimeSpan.FromSeconds(SeekBar.Value));
    }

    private void VolumeBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyVolume();

    /// <summary>
    /// The 0–2 gain goes fully to NAudio and FFmpeg, but the MediaElement is capped at 1. At slider
    /// 0.75 the gain is 1.5: NAudio plays at 1.5, while a MediaElement making the sound plays at
    /// 1.0.
    /// </summary>
    private void ApplyVolume()
    {
        var g = (float)VolumeGain;
        if (_volumeProvider != null)
            _volumeProvider.Volume = g;
        if (_naudioOwnsSound || _ffmpegActive)
        {
            Player.IsMuted = true;
            Player.Volume = 0;
        }
        else
        {
            Player.IsMuted = false;
            Player.Volume = Math.Clamp(g, 0f, 1f);
        }
        if (_ffmpegActive)
            _ffmpeg?.SetVolume(g);
    }

    /// <summary>
    /// One prepare per generation. It resolves the file, then for video captures a poster and size,
    /// then reads the duration, and finally sets Ready and starts playback if the user asked. After
    /// each await it quits if _gen changed or the control was unloaded. An empty or missing file is
    /// error 1 and allows another prefetch.
    /// </summary>
    private async Task PrepareAsync()
    {
        if (_prepareRunning) return;
        if (string.IsNullOrEmpty(FileRel) || ResolveLocalPath == null) return;
        _prepareRunning = true;
        _prefetchStarted = true;
        var gen = _gen;
        SetLoadUi(LoadUiState.Loading);

        try
        {
            var path = await EnsureLocalAsync(gen).ConfigureAwait(true);
            if (gen != _gen || !IsLoaded) return;
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || new FileInfo(path).Length <= 0)
            {
                _prefetchStarted = false;
                SetLoadUi(LoadUiState.Error, "missing local file", 1);
                return;
            }

            if (IsVideo)
            {
                var (cap, vw, vh) = await VideoPosterHelper.TryCaptureAsync(path, CancellationToken.None)
                    .ConfigureAwait(true);
                if (gen != _gen || !IsLoaded) return;

                if (vw > 0 && vh > 0)
                {
                    _naturalW = vw;
                    _naturalH = vh;
                    ApplyVideoBoxSize(vw, vh);
                }
                else if (PreferPortrait)
                    ApplyVideoBoxSize(VideoPosterHelper.PortraitRefW, VideoPosterHelper.PortraitRefH);

                if (cap != null)
                {
                    // A landscape poster is cropped so it fills the portrait box.
                    if (PreferPortrait && cap.PixelWidth >= cap.PixelHeight)
                        cap = VideoPosterHelper.CropToPortrait(cap);
                    ImgPoster.Source = cap;
                    ImgPoster.Visibility = Visibility.Visible;
                }

                var dur = await VideoPosterHelper.TryGetDurationAsync(path, CancellationToken.None)
                    .ConfigureAwait(true);
                if (gen != _gen || !IsLoaded) return;
                if (dur.HasValue && dur.Value.TotalSeconds > 0)
                {
                    SeekBar.Maximum = Math.Max(0.001, dur.Value.TotalSeconds);
                    TxtTime.Text = $"0:00 / {FormatTime(dur.Value)}";
                }
            }
            else
            {
                var dur = await VideoPosterHelper.TryGetDurationAsync(path, CancellationToken.None)
                    .ConfigureAwait(true);
                if (gen != _gen || !IsLoaded) return;
                if (dur.HasValue && dur.Value.TotalSeconds > 0)
                {
                    SeekBar.Maximum = Math.Max(0.001, dur.Value.TotalSeconds);
                    TxtTime.Text = $"0:00 / {FormatTime(dur.Value)}";
                }
            }

            if (gen != _gen || !IsLoaded) return;
            SetLoadUi(LoadUiState.Ready);
            if (_playWhenReady)
            {
                _playWhenReady = false;
                await StartPlaybackAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // A superseded run leaves the flags and the state of the prepare that replaced it.
            if (gen == _gen)
            {
                _playWhenReady = false;
                _prefetchStarted = false;
                SetLoadUi(LoadUiState.Error, ex.Message, MediaLoadErrorCodes.FromException(ex));
            }
        }
        finally
        {
            // A stop or source change already cleared the flag, and a prepare started since then
            // owns it.
            if (gen == _gen)
                _prepareRunning = false;
        }
    }

    /// <summary>
    /// Returns the cached path if it is a non-empty file on disk. Otherwise it awaits the shared
    /// resolve task, first dropping a finished task that faulted or gave an unusable path. A
    /// superseded caller gets null without touching _localPath. A failing resolve clears the task,
    /// so the next call tries again, and the exception is rethrown.
    /// </summary>
    private async Task<string?> EnsureLocalAsync(int gen)
    {
        if (!string.IsNullOrEmpty(_localPath) && File.Exists(_localPath) && new FileInfo(_localPath).Length > 0)
            return _localPath;
        if (ResolveLocalPath == null || string.IsNullOrEmpty(FileRel)) return null;

        var task = _resolveTask;
        if (task != null && task.IsCompleted)
        {
            string? r = null;
            try
            {
                if (task.Status == TaskStatus.RanToCompletion)
                    r = task.Result;
            }
            catch { }

            if (string.IsNullOrEmpty(r) || !File.Exists(r) || new FileInfo(r).Length <= 0)
                _resolveTask = null;
        }

        _resolveTask ??= ResolveLocalPath(FileRel, FileName, CancellationToken.None);

        try
        {
            var localPath = await _resolveTask.ConfigureAwait(true);
            if (gen != _gen) return null;
            _localPath = !string.IsNullOrEmpty(localPath) && File.Exists(localPath) &&
                         new FileInfo(localPath).Length > 0
                ? localPath
                : null;
            return _localPath;
        }
        catch
        {
            _resolveTask = null;
            throw;
        }
    }

    /// <summary>
    /// An open popout takes over the button and is only focused. Otherwise the click pauses when
    /// playing, or plays at once when a local file is ready and no prepare is running. Failing
    /// both, it marks play-when-ready and starts or restarts a prepare. A running prepare picks up
    /// the mark when it finishes.
    /// </summary>
    private async void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_popout != null)
        {
            _popout.Activate();
            return;
        }

        if (_playing)
        {
            _playWhenReady = false;
            PausePlayback();
            return;
        }

        if (!string.IsNullOrEmpty(_localPath) && File.Exists(_localPath) && !_prepareRunning)
        {
            await StartPlaybackAsync();
            return;
        }

        _playWhenReady = true;
        SetLoadUi(LoadUiState.Loading);
        if (!_prepareRunning && !_prefetchStarted)
        {
            _ = PrepareAsync();
            return;
        }

        if (!_prepareRunning && _prefetchStarted && (string.IsNullOrEmpty(_localPath) || !File.Exists(_localPath)))
        {
            _ = PrepareAsync();
            return;
        }

        if (!_prepareRunning && _loadUi == LoadUiState.Error)
        {
            _ = RetryLoadAsync();
            return;
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await RetryLoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Re-open this attachment after a failure: request a fresh resolve, wipe the in-flight + local-path
    /// caches, then prepare the file again.
    /// </summary>
    private async Task RetryLoadAsync()
    {
        // The host's forced resolve runs first. If it throws, the error is shown and the caches on
        // this control are left as they were.
        if (string.IsNullOrEmpty(FileRel)) return;

        SetLoadUi(LoadUiState.Loading);

        try
        {
            if (RequestForceResolve != null)
                await RequestForceResolve(this).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetLoadUi(LoadUiState.Error, ex.Message, MediaLoadErrorCodes.FromException(ex));
            return;
        }

        InvalidateLocalPath?.Invoke(FileRel, FileName);
        _localPath = null;
        _resolveTask = null;
        _prefetchStarted = false;
        _prepareRunning = false;
        _mediaReady = false;
        _playWhenReady = false;
        // Raising _gen here makes any older prepare drop out after its next await, before the new
        // prepare starts.
        _gen++;

        ImgPoster.Source = null;
        try { Player.Source = null; } catch { }
        StopAudioEngine();

        SetLoadUi(LoadUiState.Loading);
        await PrepareAsync().ConfigureAwait(true);
    }

    private async Task StartPlaybackAsync()
    {
        if (string.IsNullOrEmpty(FileRel) || ResolveLocalPath == null) return;
        _playWhenReady = false;
        // Announcing through the hub and then stopping others directly ensures only one player is
        // heard, and this one becomes the active player.
        ChatPlaybackHub.NotifyStarting(this);
        StopOthers();
        _active = this;

        // Resume path for video that is already open: an FFmpeg session just plays again; a
        // MediaElement source plays muted and gets its NAudio sound either resumed or freshly
        // started at the current position.
        if (IsVideo && _mediaReady && !_awaitingOpen)
        {
            if (_ffmpegActive && _ffmpeg != null)
            {
                _ffmpeg.Play((float)VolumeGain);
                SetPlayingUi(true);
                SyncVideoChrome();
                SetLoadUi(LoadUiState.Ready);
                return;
            }

            if (Player.Source != null)
            {
                Player.IsMuted = true;
                Player.Volume = 0;
                try { Player.Play(); } catch { }
                if (_waveOut != null)
                {
                    try
                    {
                        // Realigns the audio before resuming so it restarts where the video is.
                        SyncAudioToVideo();
                        _waveOut.Play();
                    }
                    catch { }
                }
                else
                {
                    var mixPath = !string.IsNullOrEmpty(_audioSourcePath) ? _audioSourcePath : _localPath;
                    if (!string.IsNullOrEmpty(mixPath))
                        TryStartGainAudio(mixPath, (float)VolumeGain, SafePlayerPosition());
                }
                SetPlayingUi(true);
                SyncVideoChrome();
                SetLoadUi(LoadUiState.Ready);
                return;
            }
        }

        // Resume path for audio whose NAudio chain survived a pause. The volume is reapplied
        // first.
        if (!IsVideo && _waveOut != null && _audioStream != null && _mediaReady)
        {
            ApplyVolume();
            _waveOut.Play();
            SetPlayingUi(true);
            SetLoadUi(LoadUiState.Ready);
            return;
        }

        // Full load path: marks the open as pending, fetches the file and hands it to the video or
        // audio start.
        var gen = _gen;
        _awaitingOpen = true;
        SetLoadUi(LoadUiState.Loading);

        try
        {
            var path = await EnsureLocalAsync(gen).ConfigureAwait(true);
            if (gen != _gen || !IsLoaded) return;

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                TxtTime.Text = "—";
                _awaitingOpen = false;
                SetLoadUi(LoadUiState.Error, "missing local file", 1);
                return;
            }

            if (IsVideo)
                StartVideoPlayback(path, gen);
            else
                StartAudioPlayback(path);
        }
        catch (Exception ex)
        {
            TxtTime.Text = "!";
            _awaitingOpen = false;
            SetPlayingUi(false);
            SetLoadUi(LoadUiState.Error, ex.Message, MediaLoadErrorCodes.FromException(ex));
        }
    }

    private async void BtnWindowed_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Popout is refused while FFmpeg renders, since the button is also hidden then.
        if (_ffmpegActive) return;
        await OpenPopoutAsync(fullscreen: false);
    }

    private async void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_ffmpegActive) return;
        await OpenPopoutAsync(fullscreen: true);
    }

    /// <summary>
    /// An existing window only switches mode and comes forward. Otherwise the local file is
    /// ensured, with the spinner settled in finally unless superseded. The current position is
    /// captured, and the inline player is paused, muted and stripped of NAudio. The file, title,
    /// size, poster, position and slider value then go to a window owned by the host window.
    /// Closing the window clears _popout, which frees the play button again.
    /// </summary>
    private async Task OpenPopoutAsync(bool fullscreen)
    {
        if (!IsVideo || ResolveLocalPath == null || string.IsNullOrEmpty(FileRel)) return;

        if (_popout != null)
        {
            if (fullscreen) _popout.EnterFullscreen();
            else _popout.ExitFullscreen();
            _popout.Activate();
            return;
        }

        var gen = _gen;
        var path = _localPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            SetLoadUi(LoadUiState.Loading);
            try
            {
                path = await EnsureLocalAsync(gen).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                if (gen == _gen)
                    SetLoadUi(LoadUiState.Error, ex.Message, MediaLoadErrorCodes.FromException(ex));
                return;
            }
            finally
            {
                if (gen == _gen && _loadUi == LoadUiState.Loading)
                    SetLoadUi(string.IsNullOrEmpty(path) ? LoadUiState.Error : LoadUiState.Ready,
                        string.IsNullOrEmpty(path) ? "missing local file" : null,
                        string.IsNullOrEmpty(path) ? 1 : 0);
            }
            // The control was handed another item, or stopped, while the file was fetched.
            if (gen != _gen) return;
        }

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            SetLoadUi(LoadUiState.Error, "missing local file", 1);
            return;
        }

        var position = TimeSpan.Zero;
        try { position = Player.Position; }
        catch { }

        StopAudioEngine();
        try
        {
            Player.Pause();
            Player.IsMuted = true;
            Player.Volume = 0;
        }
        catch { }
        SetPlayingUi(false);
        SyncVideoChrome();

        var owner = Window.GetWindow(this);
        _popout = new MediaPlayWindow(
            path,
            PrettyFileName(),
            _naturalW,
            _naturalH,
            ImgPoster.Source as BitmapSource,
            position,
            fullscreen,
            VolumeBar.Value)
        {
            Owner = owner
        };
        _popout.Closed += (_, _) =>
        {
            _popout = null;
            SyncVideoChrome();
        };
        _popout.Show();
    }

    /// <summary>
    /// Load states that drive the overlays, glyphs and spinners through SetLoadUi.
    /// </summary>
    private enum LoadUiState
    {
        Idle,
        Loading,
        Ready,
        Error
    }
}
