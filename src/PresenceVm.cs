using System.ComponentModel;
using System.Windows.Media;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>A row of the participants list; the photo replaces the letter avatar once loaded.</summary>
internal sealed class PresenceVm : INotifyPropertyChanged
{
    private static readonly Brush OnlineBrush = MarketBrushes.Freeze(0x3D, 0xDC, 0x97);
    private static readonly Brush AfkBrush = MarketBrushes.Freeze(245, 200, 76);

    private ImageSource? _avatarImage;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Login { get; init; } = "";
    /// <summary>"online", "afk" or anything else for offline.</summary>
    public string Status { get; init; } = "";
    public Brush StatusBrush { get; init; } = MarketBrushes.OfflineBrush;

    public ImageSource? AvatarImage
    {
        get => _avatarImage;
        set
        {
            if (ReferenceEquals(_avatarImage, value)) return;
            _avatarImage = value;
            PropertyChanged?.Invoke(this, new(nameof(AvatarImage)));
        }
    }

    /// <summary>
    /// Starts with the cached photo or the letter avatar; with settings, the photo is fetched in
    /// the background for the next refresh of the list.
    /// </summary>
    public static PresenceVm From(MarketPresenceUser user, AppSettings? settings)
    {
        var status = (user.Status ?? "").ToLowerInvariant();
        return new PresenceVm
        {
            Login = user.Login,
            Status = status,
            StatusBrush = status switch
            {
                "online" => OnlineBrush,
                "afk" => AfkBrush,
                _ => MarketBrushes.OfflineBrush
            },
            AvatarImage = AvatarHelper.GetAvatar(
                user.Login, settings == null ? null : AuthService.AvatarUrl(settings, user.Login), 64),
        };
    }
}
