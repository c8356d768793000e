// Stand-in for LottieSharp's WPF control (the LottieSharp package is not served by the registry).
// It has only what AnimatedEmojiView uses: FileName, AutoPlay and RepeatCount. It renders no
// Lottie animation and draws nothing, so AnimatedEmojiView shows an empty box for the intro's
// 10 seconds and then its static emoji.
using System.Windows;

namespace LottieSharp.WPF;

public class LottieAnimationView : FrameworkElement
{
    /// <summary>Path of the Lottie JSON file to play.</summary>
    public string FileName { get; set; } = "";

    /// <summary>Start playing as soon as the file is set.</summary>
    public bool AutoPlay { get; set; }

    /// <summary>How many times to repeat; -1 repeats forever.</summary>
    public int RepeatCount { get; set; }
}
