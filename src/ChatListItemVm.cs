using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>
/// A row of the chats list: the global chat, a group or a DM peer. Also the group shown on an
/// invite card (MessageVm.GroupInviteItem).
/// </summary>
internal sealed class ChatListItemVm : INotifyPropertyChanged
{
    private string _title = "";
    private string? _titleColorHex;
    private bool _isPinned;
    private bool _isActive;
    private bool _needsAttention;
    private int _unreadCount;
    private string? _lastPreview;
    private long _lastActivityTicks;
    private string? _iconLocalPath;
    private string? _bgLocalPath;
    private ImageSource? _avatarImage;
    private ImageSource? _backgroundImage;
    private string? _iconBorderColorHex;
    private string? _previewColorHex;
    private Brush _statusBrush = MarketBrushes.OfflineBrush;
    private string? _description;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsGlobal { get; init; }
    public bool IsGroup { get; init; }
    /// <summary>The DM peer's login; empty for the global chat and groups.</summary>
    public string Peer { get; init; } = "";
    /// <summary>"global", or "group:&lt;id&gt;" for groups; empty for DMs.</summary>
    public string Channel { get; private set; } = "";
    public long GroupId { get; set; }

    /// <summary>The key kept in AppSettings.MarketPinnedChats.</summary>
    public string Key => IsGlobal ? "global" : IsGroup ? "group:" + GroupId : "dm:" + Peer;

    public string Title
    {
        get => _title;
        set
        {
            if (!Set(ref _title, value ?? "")) return;
            OnPropertyChanged(nameof(TitleSort));
        }
    }

    /// <summary>Tie-break sort key of the chats list, after PinRank and LastActivityTicks.</summary>
    public string TitleSort => _title;

    public string? TitleColorHex
    {
        get => _titleColorHex;
        set
        {
            if (!Set(ref _titleColorHex, value)) return;
            OnPropertyChanged(nameof(TitleBrush));
        }
    }

    /// <summary>The group's title colour, null when it has none or it does not parse.</summary>
    public Brush? TitleBrush => BrushFromHex(_titleColorHex);

    public string? Description { get => _description; set => Set(ref _description, value); }
    /// <summary>"open", "invite" or "password".</summary>
    public string? Access { get; private set; }
    public string? InviteCode { get; private set; }
    public bool HasPassword { get; private set; }
    public string? CreatorLogin { get; private set; }
    public bool CanEdit { get; set; }
    /// <summary>Members leave a group; its creator and the global chat can't be left.</summary>
    public bool CanLeave { get; private set; }

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (!Set(ref _isPinned, value)) return;
            OnPropertyChanged(nameof(PinRank));
            OnPropertyChanged(nameof(PinMenuLabel));
        }
    }

    /// <summary>First sort key: the global chat on top, then pinned chats, then the rest.</summary>
    public int PinRank => IsGlobal ? 0 : _isPinned ? 1 : 2;

    public string PinMenuLabel => _isPinned ? "Открепить" : "Закрепить";

    /// <summary>The open chat's row.</summary>
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    public bool NeedsAttention { get => _needsAttention; set => Set(ref _needsAttention, value); }
    public int UnreadCount { get => _unreadCount; set => Set(ref _unreadCount, value); }

    public string? LastPreview { get => _lastPreview; private set => Set(ref _lastPreview, value); }
    /// <summary>Time of the last message, newest first in the list.</summary>
    public long LastActivityTicks { get => _lastActivityTicks; private set => Set(ref _lastActivityTicks, value); }

    /// <summary>Presence colour of a DM peer.</summary>
    public Brush StatusBrush { get => _statusBrush; set => Set(ref _statusBrush, value); }

    /// <summary>Server-relative paths of the group's icon and background.</summary>
    public string? IconRel { get; set; }
    public string? BgRel { get; set; }
    /// <summary>Local GIF files the row animates (ChatListAnimImage); null shows the still image.</summary>
    public string? IconLocalPath { get => _iconLocalPath; set => Set(ref _iconLocalPath, value); }
    public string? BgLocalPath { get => _bgLocalPath; set => Set(ref _bgLocalPath, value); }
    public ImageSource? AvatarImage { get => _avatarImage; set => SetImage(ref _avatarImage, value); }
    public ImageSource? BackgroundImage { get => _backgroundImage; set => SetImage(ref _backgroundImage, value); }
    public string? IconBorderColorHex { get => _iconBorderColorHex; set => Set(ref _iconBorderColorHex, value); }
    public string? PreviewColorHex { get => _previewColorHex; set => Set(ref _previewColorHex, value); }

    public static ChatListItemVm Global() => new()
    {
        IsGlobal = true,
        Channel = "global",
        Title = Loc.Get("StrMarketGlobal"),
    };

    public static ChatListItemVm FromGroup(MarketGroupInfo group, string? login)
    {
        var item = new ChatListItemVm { IsGroup = true, IsGlobal = group.IsGlobal };
        item.ApplyGroupInfo(group, login);
        return item;
    }

    /// <summary>
    /// Takes the server's group fields. The local media paths and images are left to the caller,
    /// which compares the old IconRel and BgRel to decide what to reload.
    /// </summary>
    public void ApplyGroupInfo(MarketGroupInfo group, string? login)
    {
        GroupId = group.Id;
        Channel = IsGlobal ? "global"
            : string.IsNullOrEmpty(group.Channel) ? "group:" + group.Id : group.Channel;
        Title = IsGlobal && string.IsNullOrWhiteSpace(group.Title) ? Loc.Get("StrMarketGlobal") : group.Title;
        TitleColorHex = group.TitleColor;
        Description = group.Description;
        Access = group.Access;
        InviteCode = group.InviteCode;
        HasPassword = group.HasPassword;
        CreatorLogin = group.CreatorLogin;
        CanEdit = group.CanEdit;
        CanLeave = IsGroup && !IsGlobal
                   && !string.Equals(group.CreatorLogin, login, StringComparison.OrdinalIgnoreCase);
        IconRel = group.IconRel;
        BgRel = group.BgRel;
        IconBorderColorHex = group.IconBorderColor;
        PreviewColorHex = group.PreviewColor;
        OnPropertyChanged(nameof(Channel));
        OnPropertyChanged(nameof(Key));
        OnPropertyChanged(nameof(Access));
        OnPropertyChanged(nameof(InviteCode));
        OnPropertyChanged(nameof(HasPassword));
        OnPropertyChanged(nameof(CreatorLogin));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanLeave));
        OnPropertyChanged(nameof(IconRel));
        OnPropertyChanged(nameof(BgRel));
    }

    /// <summary>
    /// Shows the last message under the title and moves the row by its time (now when none is
    /// given). Group and global rows name the sender; own messages read "Вы: …".
    /// </summary>
    public void SetLastActivity(string? sender, string? body, string? me, DateTime? at = null)
    {
        var text = (body ?? "").ReplaceLineEndings(" ").Trim();
        var mine = !string.IsNullOrEmpty(sender) && string.Equals(sender, me, StringComparison.OrdinalIgnoreCase);
        LastPreview = mine ? "Вы: " + text
            : !string.IsNullOrEmpty(sender) && (IsGroup || IsGlobal) ? sender + ": " + text
            : text;
        LastActivityTicks = (at ?? DateTime.Now).Ticks;
    }

    /// <summary>Stops the icon animation: the row falls back to the still AvatarImage.</summary>
    public void ClearIconAnim() => IconLocalPath = null;

    /// <summary>
    /// Restarts the icon animation from the same path: the bound ChatListAnimImage sees the path go
    /// and come back, so it reloads frames that were replaced under the same file name.
    /// </summary>
    public void ClearIconAnimKeepPath()
    {
        var path = _iconLocalPath;
        IconLocalPath = null;
        IconLocalPath = path;
    }

    public void ClearBgAnim() => BgLocalPath = null;

    public void ClearBgAnimKeepPath()
    {
        var path = _bgLocalPath;
        BgLocalPath = null;
        BgLocalPath = path;
    }

    private static Brush? BrushFromHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex.Trim());
            return MarketBrushes.Freeze(c.R, c.G, c.B);
        }
        catch
        {
            return null;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>Images raise only on a new instance, as MessageVm's do.</summary>
    private void SetImage(ref ImageSource? field, ImageSource? value, [CallerMemberName] string? name = null)
    {
        if (ReferenceEquals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
