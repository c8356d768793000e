// Stand-in for LottieSharp's WPF control (the LottieSharp package is not served by the registry).
// It has only what AnimatedEmojiView uses: FileName, AutoPlay and RepeatCount. It cannot render
// Lottie, so it refuses a file instead of showing an empty box: AnimatedEmojiView catches that and
// keeps its static emoji.
using System.Windows;

namespace LottieSharp.WPF;

public class LottieAnimationView : FrameworkElement
{
    /// <summary>Path of the Lottie JSON file to play; setting one throws, since this stand-in plays none.</summary>
    public string FileName
    {
        get => "";
        set => throw new NotSupportedException("LottieSharp stand-in: Lottie animations are not rendered (" + value + ")");
    }

    /// <summary>Start playing as soon as the file is set.</summary>
    public bool AutoPlay { get; set; }

    /// <summary>How many times to repeat; -1 repeats forever.</summary>
    public int RepeatCount { get; set; }
}
