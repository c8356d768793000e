/*
 * Plays a local media file in its own window: a MediaElement shows the video while NAudio reads
 * the same file through MediaFoundationReader and plays it via WaveOutEvent, with a gain of up to
 * 2x. If NAudio cannot start, the MediaElement is unmuted and carries the sound, capped at its own
 * volume of 1. A 250 ms timer runs only while playing; it refreshes the seek bar and time text and
 * pulls the audio stream back to the video position when they drift. ChatPlaybackHub links open
 * players: a player that starts notifies the hub, and every other hooked window pauses and closes.
 * Fullscreen saves and restores the window's style, resize mode and state.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarviRia.Operator.Helpers;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GarviRia.Operator.UI
{
    /// <summary>
    /// Нативный проигрыватель. Видео — штатный MediaElement (надёжный декод),
    /// звук — поверх NAudio через MediaFoundationReader + WaveOutEvent, с
    /// программной громкостью (x2). Если NAudio не поднялся — остаётся штатный
    /// MediaElement без усиления.
    /// Полноэкранный режим — без рамок на весь экран, Обычный — окно.
    /// </summary>
    public partial class MediaPlayWindow : Window
    {
        /// <summary>
        /// SetPlaying starts and stops this timer, so progress refresh and drift correction happen
        /// only while playing.
        /// </summary>
        private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private readonly string _localPath;

        /// <summary>
        /// True from mouse-down to mouse-up on the seek bar; UpdateProgress then leaves the bar and
        /// time text alone so the drag is not overwritten.
        /// </summary>
        private bool _seeking;
        private bool _playing;
        private bool _fullscreen;

        /// <summary>NAudio ведёт аудио; иначе — штатный MediaElement со своим volume.</summary>
        private bool _naudioOwnsSound;

        // Полноэкранный режим (WindowStyle/State/ResizeMode) — что восстановить.

        private WindowState _restoreState = WindowState.Normal;
        private WindowStyle _restoreStyle = WindowStyle.SingleBorderWindow;
        private ResizeMode _restoreResize = ResizeMode.CanResizeWithGrip;

        private WaveOutEvent? _waveOut;
        private WaveStream? _audioStream;
        private VolumeSampleProvider? _volumeProvider;
        /// <summary>
        /// Holds the requested start until Player_MediaOpened, where the NAudio reader is seeked to
        /// it if it is greater than zero.
        /// </summary>
        private TimeSpan _pendingStartAt;
        /// <summary>
        /// SyncAudioToVideo does nothing before this UTC moment, which is set 900 ms after NAudio
        /// starts, so a freshly started stream is left alone.
        /// </summary>
        private DateTime _audioSyncReadyAt;
        /// <summary>
        /// Stops the static hub event from being subscribed or unsubscribed twice.
        /// </summary>
        private bool _hubHooked;

        public MediaPlayWindow(string localPath, string title,
            int naturalW, int naturalH, BitmapSource? poster, TimeSpan startAt,
            bool startFullscreen, double volume = 0.5)
        {
            InitializeComponent();
            _localPath = localPath;
            Title = string.IsNullOrWhiteSpace(title) ? "Video" : title;
            TxtTitle.Text = Title;

            // No NAudio engine exists yet, so ApplyVolume sends the gain to the MediaElement: a
            // passed volume of 0.3 gives gain 0.6 and Player.Volume 0.6, while 0.5 or more reaches
            // the 1.0 cap.
            VolumeBar.Value = Math.Clamp(volume, 0, 1);
            ApplyVolume();

            // Окно по пропорциям видео (панели сверху и снизу примерно по 48).
            var fit = VideoPosterHelper.FitBox(naturalW > 0 ? naturalW : 640,
                                               naturalH > 0 ? naturalH : 360, 900, 700);
            // Missing or non-positive dimensions fall back to 640x360 before fitting with limits
            // 900 and 700; the window adds 32 px of width and 100 px of height to the fitted box,
            // with a floor of 420x320.
            Width = Math.Max(420, fit.Width + 32);
            Height = Math.Max(320, fit.Height + 100);

            if (poster is not null) ImgPoster.Source = poster;
            Player.Source = new Uri(localPath, UriKind.Absolute);
            _pendingStartAt = startAt;

            _tick.Tick += (_, _) => UpdateProgress();
            SourceInitialized += (_, _) => DarkWindowChrome.Apply(this);
            Loaded += (_, _) =>
            {
                HookHub();
                ChatPlaybackHub.NotifyStarting(this);   // остальные плееры — на паузу
                try
                {
                    Player.IsMuted = true;            // звук — NAudio; MediaElement только видео
                    Player.Volume = 0;
                    Player.Position = startAt;        // иначе play начнётся с 0 и рассинхронит звук
                    Player.Play();
                    SetPlaying(true);
                    ImgPoster.Visibility = Visibility.Collapsed;
                    VideoPoster.Visibility = Visibility.Collapsed;
                    // tick стартует в SetPlaying.
                }
                catch
                {
                }
                // Fullscreen is entered after the start attempt, even if starting threw.
                if (startFullscreen) EnterFullscreen();
            };
            // Unsubscribing on close removes the static hub's reference to this window.
            Closed += (_, _) => UnhookHub();
            KeyDown += MediaPlayWindow_KeyDown;
        }

        // ------------------------------------------------ Одновременно (чат)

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
        /// Every hooked player receives each announcement, including the one that raised it, so
        /// self-notifications are skipped; other windows pause and close, queued on the dispatcher
        /// so the work runs on this window's UI thread.
        /// </summary>
        private void OnHubPlaybackStarting(object source)
        {
            if (source == this) return;
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                try { Player.Pause(); } catch { }
                SetPlaying(false);
                Close();
            }));
        }

        /// <summary>Громкость 0..1 → усиление x2 к нативному потоку NAudio.</summary>
        private double VolumeGain => Math.Clamp(VolumeBar.Value, 0, 1) * 2.0;

        // ------------------------------------------------------- Полный экран

        public void EnterFullscreen()
        {
            // Saves the current state, style and resize mode before changing them; the guard stops
            // a second call from overwriting the saved values with the borderless ones.
            if (_fullscreen) return;
            _fullscreen = true;
            _restoreState = WindowState;
            _restoreStyle = WindowStyle;
            _restoreResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            BtnFs.Content = "⛶";
            BtnFs.ToolTip = "Выйти из полноэкранного"; // значок фиксированный — подпись в ToolTip
        }

        public void ExitFullscreen()
        {
            if (!_fullscreen) return;
            _fullscreen = false;
            // Leaves Maximized before restoring the saved style and resize mode, then reapplies
            // the saved state, which may itself be Maximized.
            WindowState = WindowState.Normal;
            WindowStyle = _restoreStyle;
            ResizeMode = _restoreResize;
            WindowState = _restoreState;
            BtnFs.Content = "⛶";
            BtnFs.ToolTip = "На весь экран"; // значок фиксированный — подпись в ToolTip
        }

        private void MediaPlayWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape acts only in fullscreen; Space toggles playback and F11 toggles fullscreen,
            // and each is marked handled so the key goes no further.
            if (e.Key == Key.Escape && _fullscreen)
            {
                ExitFullscreen();
                e.Handled = true;
            }
            else if (e.Key == Key.Space)
            {
                TogglePlay();
                e.Handled = true;
            }
            else if (e.Key == Key.F11)
            {
                if (_fullscreen) ExitFullscreen();
                else EnterFullscreen();
                e.Handled = true;
            }
        }

        // ------------------------------------------------------- Воспроизведение

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            TogglePlay();
        }

        private void TogglePlay()
        {
            if (_playing)
            {
                try { _waveOut?.Pause(); } catch { }
                try { Player.Pause(); } catch { }
                SetPlaying(false);
                VideoPoster.Visibility = Visibility.Visible; // на паузе — плейсхолдер обратно
            }
            else
            {
                ChatPlaybackHub.NotifyStarting(this);   // остальные плееры — на паузу
                try { Player.Play(); } catch { }
                if (_waveOut != null)
                {
                    try
                    {
                        SyncAudioToVideo(); // после паузы звук подтягиваем к позиции видео
                        // SyncAudioToVideo does nothing within 900 ms of the audio engine
                        // starting, so an early resume plays the stream on from where it paused.
                        _waveOut.Play();
                    }
                    catch { }
                }
                SetPlaying(true);
                // треугольник с видео-плейсхолдера не должен остаться слоем поверх картинки
                VideoPoster.Visibility = Visibility.Collapsed;
                ImgPoster.Visibility = Visibility.Collapsed;
            }
        }

        private void SetPlaying(bool playing)
        {
            _playing = playing;
            TxtPlayGlyph.Text = playing ? "❚❚" : "▶";
            TxtBigPlay.Text = playing ? "❚❚" : "▶";
            if (playing) _tick.Start();
            else _tick.Stop();
        }

        private void BtnFs_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_fullscreen) ExitFullscreen();
            else EnterFullscreen();
        }

        private void Player_MediaOpened(object sender, RoutedEventArgs e)
        {
            // The seek bar maximum is the duration in seconds, kept at least 0.001 so a zero
            // duration never leaves the bar with an empty range.
            if (Player.NaturalDuration.HasTimeSpan)
                SeekBar.Maximum = Math.Max(0.001, Player.NaturalDuration.TimeSpan.TotalSeconds);
            Player.IsMuted = true;
            Player.Volume = 0;

            // If NAudio already owns the sound, the stream is only resynced; otherwise the engine
            // starts at the pending start, or at the current video position when no positive start
            // was requested.
            if (_naudioOwnsSound && _waveOut != null)
                SyncAudioToVideo();
            else
                TryStartGainAudio(_pendingStartAt > TimeSpan.Zero ? _pendingStartAt
                    : SafePlayerPosition());

            UpdateProgress();
        }

        private void Player_MediaEnded(object sender, RoutedEventArgs e)
        {
            // The output is paused rather than disposed, and both the video and the audio stream
            // are rewound to zero so the next play starts both from the beginning.
            try { _waveOut?.Pause(); } catch { }
            try
            {
                Player.Stop();
                Player.Position = TimeSpan.Zero;
            }
            catch
            {
            }
            if (_audioStream != null)
            {
                try { _audioStream.Position = 0; } catch { }
            }
            SetPlaying(false);
            VideoPoster.Visibility = Visibility.Visible;
            // The poster image reappears only if one was supplied.
            if (ImgPoster.Source != null) ImgPoster.Visibility = Visibility.Visible;
            SeekBar.Value = 0;
            UpdateProgress();
        }

        private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            TxtTime.Text = "!";
            SetPlaying(false);
        }

        private void UpdateProgress()
        {
            if (_seeking) return;
            try
            {
                // While NAudio plays, every tick also runs the drift check, so correction happens
                // at most every 250 ms.
                if (_naudioOwnsSound && _playing)
                    SyncAudioToVideo();

                SeekBar.Value = Player.Position.TotalSeconds;
                string now = Fmt(Player.Position);
                string dur = Player.NaturalDuration.HasTimeSpan ? Fmt(Player.NaturalDuration.TimeSpan) : "0:00";
                TxtTime.Text = now + " / " + dur;
            }
            catch { }
        }

        /// <summary>
        /// Hours appear only at one hour or more: 75 s gives "1:15", and 3725 s gives "1:02:05".
        /// </summary>
        private static string Fmt(TimeSpan t) => t.TotalHours >= 1
            ? t.ToString("h\\:mm\\:ss") : t.ToString("m\\:ss");

        private void SeekBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _seeking = true;

        private void SeekBar_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The dragged value is applied to both the video and the NAudio stream; this audio
                // seek bypasses the 900 ms grace period and the 220 ms threshold of
                // SyncAudioToVideo.
                var target = TimeSpan.FromSeconds(SeekBar.Value);
                Player.Position = target;
                if (_audioStream != null)
                {
                    try { _audioStream.CurrentTime = target; }
                    catch { }
                }
            }
            catch { }
            // The flag is cleared even if seeking throws, so progress updates resume.
            _seeking = false;
            UpdateProgress();
        }

        private void SeekBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While dragging, only the target time is shown, without the duration.
            if (_seeking) TxtTime.Text = Fmt(TimeSpan.FromSeconds(SeekBar.Value));
        }

        private void VolumeBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyVolume();

        /// <summary>
        /// Громкость (x2): NAudio — VolumeSampleProvider; иначе — volume
        /// нативного плеера. Дубля (NAudio + MediaElement) нет.
        /// </summary>
        private void ApplyVolume()
        {
            // Slider 0.8 gives gain 1.6: the NAudio provider takes the full 1.6, but the
            // MediaElement fallback is clamped to 1.0, so above slider 0.5 the fallback gets no
            // louder.
            float gain = (float)VolumeGain;
            if (_volumeProvider != null)
                _volumeProvider.Volume = gain;

            // While NAudio owns the sound the MediaElement stays muted, so the sound never plays
            // from both at once.
            if (_naudioOwnsSound)
            {
                Player.IsMuted = true;
                Player.Volume = 0;
                return;
            }

            Player.IsMuted = false;
            Player.Volume = Math.Clamp(gain, 0f, 1f);
        }

        /// <summary>Поднять усиленный звук через NAudio.</summary>
        private bool TryStartGainAudio(TimeSpan startAt)
        {
            // Any previous reader and output are torn down first, so only one engine exists; this
            // also clears _naudioOwnsSound until the new engine is running.
            StopAudioEngine();
            try
            {
                // The reader opens the file apart from the MediaElement, so audio and video keep
                // separate positions that SyncAudioToVideo has to reconcile.
                _audioStream = new MediaFoundationReader(_localPath);
                // The reader seeks only for a start strictly inside the stream; zero, negative or
                // past-the-end values leave it at its initial position.
                if (startAt > TimeSpan.Zero && startAt < _audioStream.TotalTime)
                {
                    try { _audioStream.CurrentTime = startAt; }
                    catch { }
                }
                _volumeProvider = new VolumeSampleProvider(_audioStream.ToSampleProvider())
                {
                    Volume = (float)VolumeGain
                };
                _waveOut = new WaveOutEvent { DesiredLatency = 200 };
                _waveOut.Init(_volumeProvider);
                _waveOut.Play();

                _naudioOwnsSound = true;
                _audioSyncReadyAt = DateTime.UtcNow.AddMilliseconds(900);
                Player.IsMuted = true;
                Player.Volume = 0;
                return true;
            }
            catch (Exception)
            {
                StopAudioEngine();
                _naudioOwnsSound = false;
                // MediaOpened muted the MediaElement for NAudio; it takes the sound back here.
                ApplyVolume();
                return false;
            }
        }

        /// <summary>
        /// Can be called repeatedly: each part is disposed only if present and is then nulled, and
        /// disposal errors are swallowed.
        /// </summary>
        private void StopAudioEngine()
        {
            if (_waveOut != null)
            {
                try
                {
                    _waveOut.Stop();
                    _waveOut.Dispose();
                }
                catch { }
                _waveOut = null;
            }
            _volumeProvider = null;
            if (_audioStream != null)
            {
                try { _audioStream.Dispose(); }
                catch { }
                _audioStream = null;
            }
            _naudioOwnsSound = false;
        }

        /// <summary>
        /// Returns zero instead of throwing when the MediaElement cannot report its position.
        /// </summary>
        private TimeSpan SafePlayerPosition()
        {
            try { return Player.Position; }
            catch { return TimeSpan.Zero; }
        }

        /// <summary>
        /// Подтягивает звук к позиции видео, если расхождение больше 220 мс
        /// (первые 900 мс после старта звука не трогаем).
        /// </summary>
        private void SyncAudioToVideo()
        {
            if (_audioStream == null) return;
            if (DateTime.UtcNow < _audioSyncReadyAt) return;

            try
            {
                var video = Player.Position;
                // Video positions below zero, or at or past the audio length, are ignored.
                if (video < TimeSpan.Zero || video >= _audioStream.TotalTime) return;

                var audio = _audioStream.CurrentTime;
                // Example: video at 10.0 s and audio at 10.3 s differ by 300 ms, which is over
                // 220, so the audio jumps to 10.0 s; a 150 ms gap is left alone.
                if (Math.Abs((audio - video).TotalMilliseconds) > 220)
                    _audioStream.CurrentTime = video;
            }
            catch { }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops the timer, disposes and nulls the NAudio reader and output, and then stops the
            // MediaElement and drops its source.
            _tick.Stop();
            StopAudioEngine();
            try
            {
                Player.Stop();
                Player.Source = null;
            }
            catch { }
        }
    }
}
