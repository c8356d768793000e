/*
 * Shows an emoji as a static glyph and, when the view becomes visible, lays a Lottie animation of
 * it on top for ten seconds before going back to the glyph. After that intro, or after a failed
 * load, the emoji is recorded in a process-wide set, and later instances show only the glyph.
 * Changes to Emoji, to LoopForever and to visibility all go through ApplyEmojiContent. That method
 * resets the view to the glyph, bumps a generation counter and starts PlayIntroAsync.
 * PlayIntroAsync waits on a shared three-slot semaphore and re-checks the generation after each
 * await, so stale loads are dropped. With LoopForever set, the seen set is ignored and no stop
 * timer is created.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LottieSharp.WPF;

namespace GarviRia.Operator.UI;

/// <summary>
/// Telegram-style emoji in chat: Fluent Lottie once per emoji per process.
/// Concurrent Lottie loads are capped; after intro, static glyph stays until session clear.
/// </summary>
public sealed class AnimatedEmojiView : Grid
{
    /// <summary>
    /// Seconds the looping animation stays up before the stop timer marks the emoji as seen and
    /// restores the glyph.
    /// </summary>
    private const int PlaySeconds = 10;

    /// <summary>
    /// Emoji strings whose intro already ran or failed in this process, compared ordinally; the
    /// byte value is unused and only the key matters. Entries are never removed here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> SeenSession =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Caps at three the number of instances inside PlayIntroAsync at once. The slot is released
    /// once the view is built, so it limits concurrent loads, not how many animations are playing.
    /// </summary>
    private static readonly SemaphoreSlim LottieGate = new(3, 3);

    public static readonly DependencyProperty EmojiProperty =
        DependencyProperty.Register(
            nameof(Emoji),
            typeof(string),
            typeof(AnimatedEmojiView),
            new PropertyMetadata(null, OnEmojiChanged));

    public static readonly DependencyProperty EmojiSizeProperty =
        DependencyProperty.Register(
            nameof(EmojiSize),
            typeof(double),
            typeof(AnimatedEmojiView),
            new PropertyMetadata(72.0, OnSizeChanged));

    /// <summary>Settings preview: play Lottie; loop on/off via <see cref="LoopForever"/>.</summary>
    public static readonly DependencyProperty LoopForeverProperty =
        DependencyProperty.Register(
            nameof(LoopForever),
            typeof(bool),
            typeof(AnimatedEmojiView),
            new PropertyMetadata(false, OnLoopForeverChanged));

    private readonly TextBlock _fallback;
    private readonly EmojiIconView _staticIcon;
    private LottieAnimationView? _lottie;
    private DispatcherTimer? _stopTimer;
    /// <summary>
    /// Generation token: every ApplyEmojiContent call increments it, and a pending PlayIntroAsync
    /// whose captured value no longer matches abandons its work.
    /// </summary>
    private int _loadGen;
    /// <summary>
    /// Set once an intro has been started, so repeated ApplyEmojiContent calls while visible do not
    /// start a second one; each caller resets it before re-applying.
    /// </summary>
    private bool _playbackStarted;

    public AnimatedEmojiView()
    {
        // Matches the EmojiSize default of 72, because the size callback does not run for a
        // default value and would otherwise leave the grid unsized.
        Width = 72;
        Height = 72;
        _fallback = new TextBlock
        {
            FontSize = 48,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        _staticIcon = new EmojiIconView
        {
            EmojiSize = 72,
            Visibility = Visibility.Visible,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Children.Add(_fallback);
        Children.Add(_staticIcon);

        IsVisibleChanged += OnIsVisibleChanged;
        // On unload the animation and timer are dropped but the glyph stays, so the emoji is not
        // marked seen and may play again later.
        Unloaded += (_, _) => StopTimerAndLottie(keepStatic: true);
    }

    public string? Emoji
    {
        get => (string?)GetValue(EmojiProperty);
        set => SetValue(EmojiProperty, value);
    }

    public double EmojiSize
    {
        get => (double)GetValue(EmojiSizeProperty);
        set => SetValue(EmojiSizeProperty, value);
    }

    public bool LoopForever
    {
        get => (bool)GetValue(LoopForeverProperty);
        set => SetValue(LoopForeverProperty, value);
    }

    private static void OnEmojiChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AnimatedEmojiView v)
            return;
        // Clearing the flag lets the new emoji start its own intro; keepStatic is false because
        // ApplyEmojiContent shows the glyph itself.
        v._playbackStarted = false;
        v.StopTimerAndLottie(keepStatic: false);
        v.ApplyEmojiContent();
    }

    private static void OnLoopForeverChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AnimatedEmojiView v)
            return;
        v._playbackStarted = false;
        v.StopTimerAndLottie(keepStatic: false);
        v.ApplyEmojiContent();
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AnimatedEmojiView v)
            return;
        var size = (double)e.NewValue;
        v.Width = size;
        v.Height = size;
        // The fallback text is scaled to 72% of the box, e.g. 72 gives a 51.84 font size.
        v._fallback.FontSize = size * 0.72;
        v._staticIcon.EmojiSize = size;
        if (v._lottie is not null)
        {
            v._lottie.Width = size;
            v._lottie.Height = size;
        }
    }

    private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            // Becoming visible re-runs the whole decision, so an emoji whose intro was cut short
            // by hiding plays again.
            _playbackStarted = false;
            ApplyEmojiContent();
            return;
        }

        // Keep static face so virtualized chat rows still show a glyph
        _playbackStarted = false;
        // Hiding before the ten seconds end stops the timer before it can add the emoji to
        // SeenSession.
        StopTimerAndLottie(keepStatic: true);
    }

    private void ApplyEmojiContent()
    {
        // Captured before any await so PlayIntroAsync can tell whether a later change superseded
        // it.
        var gen = ++_loadGen;
        var emoji = Emoji;
        ShowStatic();

        if (string.IsNullOrWhiteSpace(emoji))
            return;

        // Outside preview mode an already-seen emoji never animates again; the glyph shown above
        // is final.
        if (!LoopForever && SeenSession.ContainsKey(emoji))
            return;

        // Invisible views defer the intro until OnIsVisibleChanged calls back with IsVisible true.
        if (!IsVisible || _playbackStarted)
            return;

        _playbackStarted = true;
        // Fire-and-forget; PlayIntroAsync handles its own failures.
        _ = PlayIntroAsync(emoji, gen);
    }

    private async Task PlayIntroAsync(string emoji, int gen)
    {
        // ConfigureAwait(true) resumes on the dispatcher, which the Children and field updates
        // below require.
        await LottieGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // The checks are repeated after the wait because the emoji, visibility or seen set may
            // have changed while this call was queued behind other loads.
            if (gen != _loadGen || !IsVisible)
                return;

            if (!LoopForever && SeenSession.ContainsKey(emoji))
                return;

            var path = await EmojiCatalog.GetLottiePathAsync(emoji).ConfigureAwait(true);
            if (gen != _loadGen || !IsVisible)
                return;

            // A missing or absent animation file counts as seen, so the catalog is not queried
            // again for this emoji.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                if (!LoopForever)
                    SeenSession.TryAdd(emoji, 0);
                ShowStatic();
                return;
            }

            try
            {
                ClearLottie();
                // RepeatCount -1 makes the animation loop; the stop timer, not the animation
                // itself, ends the ten-second intro.
                var anim = new LottieAnimationView
                {
                    FileName = path,
                    AutoPlay = true,
                    RepeatCount = -1,
                    Width = EmojiSize,
                    Height = EmojiSize,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                _lottie = anim;
                Children.Add(anim);
                // The glyph is hidden only after the animation is in the tree, so the view is
                // never empty.
                _staticIcon.Visibility = Visibility.Collapsed;
                _fallback.Visibility = Visibility.Collapsed;

                _stopTimer?.Stop();
                _stopTimer = null;
                // Only intros get a timer; in preview mode the animation loops until a property
                // change or hiding clears it.
                if (!LoopForever)
                {
                    _stopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PlaySeconds) };
                    _stopTimer.Tick += (_, _) =>
                    {
                        _stopTimer?.Stop();
                        _stopTimer = null;
                        // The emoji is marked seen only when the full period has elapsed.
                        SeenSession.TryAdd(emoji, 0);
                        ShowStatic();
                    };
                    _stopTimer.Start();
                }
            }
            catch
            {
                if (!LoopForever)
                    SeenSession.TryAdd(emoji, 0);
                ShowStatic();
            }
        }
        finally
        {
            LottieGate.Release();
        }
    }

    private void ShowStatic()
    {
        // Removes any animation and cancels a pending stop, so this is also the reset step used
        // before every new load.
        ClearLottie();
        _stopTimer?.Stop();
        _stopTimer = null;
        _staticIcon.Emoji = Emoji;
        _staticIcon.EmojiSize = EmojiSize;
        _staticIcon.Visibility = Visibility.Visible;
        _fallback.Visibility = Visibility.Collapsed;
    }

    private void StopTimerAndLottie(bool keepStatic)
    {
        _stopTimer?.Stop();
        _stopTimer = null;
        ClearLottie();
        // With no emoji there is nothing to show, so the glyph is left as it was.
        if (keepStatic && !string.IsNullOrWhiteSpace(Emoji))
            ShowStatic();
    }

    private void ClearLottie()
    {
        if (_lottie is null)
            return;
        try
        {
            Children.Remove(_lottie);
        }
        catch
        {
            // ignore
        }

        // The reference is dropped even if removal threw, so a later load always starts fresh.
        _lottie = null;
    }
}
