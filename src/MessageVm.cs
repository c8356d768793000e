/*
 * Holds the display state of one chat message row for WPF data binding. The factories From (a
 * server message) and CreatePendingOutgoing (an optimistic local send) parse the body into plain
 * text, emoji-only, file or media, lot, link-preview or group-invite form and fill the init-only
 * members. Later mutators such as MarkSent, ApplyServer, ApplyBodyEdit, MarkAsDeleted,
 * ApplyReactions, the link methods and ApplyGroupInvite change private-set state and then raise
 * PropertyChanged by hand for every computed Visibility, width or label that depends on it,
 * because those expression-bodied properties announce nothing themselves. WithLot returns a fresh
 * row carrying the same Id, ClientKey and LocalSeq instead of mutating this one. Link videos
 * resolved to a local file are remembered in LinkMediaLocalCache by URL and reapplied the next
 * time From builds a row for that URL.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

internal sealed class MessageVm : INotifyPropertyChanged
{
    /// <summary>
    /// Shared by every instance and advanced with Interlocked.Increment only in
    /// CreatePendingOutgoing, so each optimistic send gets a larger LocalSeq than the one before,
    /// even across threads. Rows built by From keep LocalSeq at 0.
    /// </summary>
    private static long s_localSendSeq;
    private bool _showAvatar;
    private bool _showAvatarSpacer;
    private ImageSource? _mediaPreview;
    private ImageSource? _avatarImage;
    private long _id;
    private DateTime? _createdAt;
    private MsgDelivery _delivery;
    private string? _localMediaPath;
    /// <summary>
    /// Holds the plain formatted time. MetaTimeText is derived from it by RefreshMetaTime and gets
    /// the localized Edited prefix when IsEdited is set.
    /// </summary>
    private string _timeText = "";

    /// <summary>Высота панели YouTube при активном outbound-плеере (см. LinkEmbedHostHeight).</summary>
    public const double LinkEmbedChromeHeight = 40d;
    private ImageSource? _linkThumb;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Server message id; updated after confirm for outgoing optimistic rows.</summary>
    public long Id
    {
        get => _id;
        set
        {
            if (_id == value) return;
            _id = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Both factories assign a new Guid per row. WithLot copies it, so the replacement row built
    /// for a lot keeps the same key as the row it replaces.
    /// </summary>
    public Guid ClientKey { get; init; }

    /// <summary>Порядок локальной отправки: при одном timestamp с сервером не переставлять bubbles.</summary>
    public long LocalSeq { get; init; }
    public string Sender { get; init; } = "";
    public bool IsMine { get; init; }
    public bool IsDeleted { get; private set; }

    /// <summary>
    /// The body exactly as sent or received, before any parsing. ApplyServer compares an incoming
    /// body against it ordinally to tell a real edit from an echo, and MarkAsDeleted empties it.
    /// </summary>
    public string RawBody { get; private set; } = "";

    public bool IsSystem { get; init; }
    public bool IsLot { get; init; }
    public bool IsImageFile { get; init; }
    public bool IsVideoFile { get; init; }
    public bool IsAudioFile { get; init; }
    public bool IsLinkPreview { get; private set; }
    public bool IsGroupInvite { get; private set; }
    public string GroupInviteCode { get; private set; } = "";
    public bool GroupInviteIsMember { get; private set; }
    public ChatListItemVm? GroupInviteItem { get; private set; }
    public DateTime? CreatedAt
    {
        get => _createdAt;
        set
        {
            if (_createdAt == value) return;
            _createdAt = value;
            OnPropertyChanged();
        }
    }
    public long? ReplyToId { get; init; }
    public string BodyText { get; private set; } = "";

    /// <summary>
    /// Non-empty only when the whole body parsed as emoji-only through
    /// EmojiCatalog.TryParseEmojiOnly. In that case TextBodyVisibility hides the text and
    /// AnimatedEmojiVisibility shows the emoji view instead.
    /// </summary>
    public IReadOnlyList<string> AnimatedEmojis { get; private set; } = [];
    public string ReplyToSender { get; init; } = "";
    public string ReplyToPreview { get; init; } = "";
    /// <summary>
    /// Fallback accent for the reply strip. Both factories replace it with the reply sender's
    /// avatar brush when the reply sender's login is known.
    /// </summary>
    public Brush ReplyAccentBrush { get; init; } = MarketBrushes.Freeze(91, 190, 255);

    public string TimeText
    {
        get => _timeText;
        set
        {
            if (_timeText == value) return;
            // A null value is stored as an empty string. RefreshMetaTime runs after every change
            // so MetaTimeText and InlineMetaTime follow the new time and keep the Edited prefix
            // when IsEdited is set.
            _timeText = value ?? "";
            OnPropertyChanged();
            RefreshMetaTime();
        }
    }

    /// <summary>
    /// Rebuilt as a whole by ApplyReactions and never patched chip by chip. Its count drives
    /// ReactionsVisibility, InlineMetaTime, InlineMetaStatus and LotTimeVisibility.
    /// </summary>
    public ObservableCollection<ReactionChipVm> Reactions { get; } = [];

    public string? FileRel { get; init; }
    public string? FileName { get; init; }

    /// <summary>Локальный путь для вложений своей сессии (до загрузки или после).</summary>
    public string? LocalMediaPath
    {
        get => _localMediaPath;
        set
        {
            if (_localMediaPath == value) return;
            _localMediaPath = value;
            OnPropertyChanged();
        }
    }
    public string MediaCaption { get; private set; } = "";
    public string LinkUrl { get; private set; } = "";
    public string LinkHost { get; private set; } = "";
    public string LinkTitle { get; private set; } = "";
    public string LinkAuthor { get; private set; } = "";
    /// <summary>youtube | tiktok | instagram | other — whitelist; только YT/TT/Instagram показывают «Play».</summary>
    public string LinkProvider { get; private set; } = "";
    public string LinkDurationText { get; private set; } = "";
    public bool LinkCanPlay { get; private set; }
    public bool LinkResolving { get; private set; }
    public bool LinkEmbedActive { get; private set; }
    public bool MediaExpired { get; private set; }
    public string? LinkResolvedFileRel { get; private set; }
    public string? LinkResolvedFileName { get; private set; }
    /// <summary>
    /// The default poster box stays in place until EnsureDefaultLinkPosterSize or SetLinkPosterSize
    /// applies a box through ApplyLinkPosterBox.
    /// </summary>
    public double LinkPosterWidth { get; private set; } = 280d;
    public double LinkPosterHeight { get; private set; } = 158d;

    /// <summary>Ширина рамки рекламной карточки (см. EnsureDefaultLinkPosterSize): YT 16:9, TikTok узкая.</summary>
    public double LinkCardWidth
    {
        // The poster width plus 10 px padding on each side. Group invites are fixed at 280. A
        // vertical-platform URL with a 196 px poster gives 196 + 20 = 216, and every other link
        // gives 616 + 20 = 636. BubbleMaxWidth adds 24 more for link previews and never drops
        // below 440. So a wide link bubble gets max(440, 660) = 660, and a group invite gets
        // max(440, 304) = 440.
        get
        {
            if (IsGroupInvite) return 280;
            if (VideoPosterHelper.IsVerticalPlatformUrl(LinkUrl))
            {
                var w = LinkPosterWidth > 1 ? LinkPosterWidth : 196d;
                return w + 10d * 2;
            }
            return 616d + 10d * 2;
        }
    }

    /// <summary>
    /// Invite cards lie flush against the bubble edge. Every other link card keeps a 10 px inset,
    /// which is the 10 * 2 included in LinkCardWidth.
    /// </summary>
    public Thickness LinkCardPadding =>
        IsGroupInvite ? new Thickness(0) : new Thickness(10);

    /// <summary>Не шире, чем нужно под карточку ссылки; меньше пустого места справа.</summary>
    public double BubbleMaxWidth =>
        IsDeleted ? 440d
        : !IsLinkPreview ? 440d
        : Math.Max(440d, LinkCardWidth + 10d * 2 + 4d);

    /// <summary>Панель как у outbound: заголовок+постер+play при <see cref="LinkEmbedActive"/>.</summary>
    public double LinkEmbedHostHeight =>
        LinkPosterHeight + (LinkEmbedActive ? LinkEmbedChromeHeight : 0);

    /// <summary>Вертикальный/портретный постер — миниатюра может быть обрезана вертикально.</summary>
    public bool LinkIsPortrait =>
        VideoPosterHelper.IsVerticalPlatformUrl(LinkUrl)
        || LinkPosterHeight > LinkPosterWidth + 1;

    public ImageSource? LinkThumb
    {
        get => _linkThumb;
        private set
        {
            // Compares by reference, so assigning a new ImageSource object always counts as a
            // change, even if it shows the same picture. Null and non-null values also decide
            // LinkThumbVisibility and the fallback play button.
            if (ReferenceEquals(_linkThumb, value)) return;
            _linkThumb = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LinkThumbVisibility));
            OnPropertyChanged(nameof(LinkPosterVisibility));
            OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
            // Recomputes the poster box from the new thumb. For vertical-platform URLs this resets
            // the box to the default; otherwise it uses the bitmap's pixel size.
            UpdateLinkPosterSizeFromThumb();
        }
    }

    /// <summary>
    /// From centers system rows. Both factories otherwise align left, and own rows are told apart
    /// only by CardBrush.
    /// </summary>
    public HorizontalAlignment BubbleAlign { get; init; } = HorizontalAlignment.Left;
    public Brush CardBrush { get; init; } = MarketBrushes.OtherBubbleBrush;
    public System.Windows.Input.Cursor CardCursor { get; init; } = System.Windows.Input.Cursors.Arrow;
    public ImageSource? AvatarImage
    {
        get => _avatarImage;
        set
        {
            if (ReferenceEquals(_avatarImage, value)) return;
            _avatarImage = value;
            OnPropertyChanged();
        }
    }
    public string AvatarLetter { get; init; } = "";
    public Brush AvatarBrush { get; init; } = MarketBrushes.OfflineBrush;

    public ImageSource? MediaPreview
    {
        get => _mediaPreview;
        set
        {
            if (ReferenceEquals(_mediaPreview, value)) return;
            _mediaPreview = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ImagePreviewVisibility));
        }
    }
    /// <summary>
    /// The raw flag, set only by From for file rows that have a FileRel. The view should read
    /// DownloadVisibilityEffective, which also hides it for deleted rows and playable links.
    /// </summary>
    public Visibility DownloadVisibility { get; init; } = Visibility.Collapsed;

    /// <summary>
    /// Zero for rows that are not lots. WithLot replaces it with the id of the lot it is given.
    /// </summary>
    public long LotId { get; init; }
    private string? _lotTitle;
    private string? _lotDescription;
    private string? _lotSeller;

    /// <summary>Raise on change: the lot card overlay refreshes them on a bound bubble.</summary>
    public string? LotTitle
    {
        get => _lotTitle;
        set
        {
            if (_lotTitle == value) return;
            _lotTitle = value;
            OnPropertyChanged();
        }
    }
    public string? LotDescription
    {
        get => _lotDescription;
        set
        {
            if (_lotDescription == value) return;
            _lotDescription = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// LotPrice keeps the server's raw price text, and LotPriceDisplay holds the FormatLotPrice
    /// result. Both factories and WithLot set them together.
    /// </summary>
    public string? LotPrice { get; set; }
    public string LotPriceDisplay { get; set; } = "";
    /// <summary>
    /// Filled only for lot rows, from the message channel by AudienceForChannel.
    /// </summary>
    public string LotAudience { get; init; } = "";
    public string? LotSeller
    {
        get => _lotSeller;
        set
        {
            if (_lotSeller == value) return;
            _lotSeller = value;
            OnPropertyChanged();
        }
    }

    private string? _lotStatus;

    public string? LotStatus
    {
        get => _lotStatus;
        set
        {
            if (_lotStatus == value) return;
            _lotStatus = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LotSoldOverlayVisibility));
        }
    }

    /// <summary>
    /// Shown only on a lot row that is not deleted and whose status equals "sold", ignoring case.
    /// The LotStatus setter raises this property's change.
    /// </summary>
    public Visibility LotSoldOverlayVisibility =>
        IsLot && !IsDeleted && string.Equals(LotStatus, "sold", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool ShowAvatar
    {
        get => _showAvatar;
        set
        {
            if (_showAvatar == value) return;
            _showAvatar = value;
            OnPropertyChanged();
            // Turning the avatar on or off also changes the tail and the rating badge, which both
            // require ShowAvatar.
            OnPropertyChanged(nameof(AvatarVisibility));
            OnPropertyChanged(nameof(BubbleTailVisibility));
            OnPropertyChanged(nameof(RatingBadgeVisibility));
        }
    }

    public bool ShowAvatarSpacer
    {
        get => _showAvatarSpacer;
        set
        {
            if (_showAvatarSpacer == value) return;
            _showAvatarSpacer = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AvatarSpacerVisibility));
        }
    }

    /// <summary>
    /// Backing for HasRating. The rating badge still needs ShowAvatar to be true and the row to be
    /// non-system before it shows.
    /// </summary>
    private bool _hasRating;

    public bool HasRating
    {
        get => _hasRating;
        set
        {
            if (_hasRating == value) return;
            _hasRating = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RatingBadgeVisibility));
        }
    }

    private string _ratingDisplay = "";

    public string RatingDisplay
    {
        get => _ratingDisplay;
        set
        {
            if (_ratingDisplay == value) return;
            _ratingDisplay = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Default rounding of 18 px on all corners. CreatePendingOutgoing sets the same value
    /// explicitly, and WithLot copies the field directly.
    /// </summary>
    private CornerRadius _bubbleCorners = new(18);

    public CornerRadius BubbleCorners
    {
        get => _bubbleCorners;
        set
        {
            if (_bubbleCorners == value) return;
            _bubbleCorners = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Default 8 px gap above the row. WithLot copies the field directly, so no change event is
    /// raised on the new row.
    /// </summary>
    private Thickness _rowMargin = new(0, 8, 0, 0);

    public Thickness RowMargin
    {
        get => _rowMargin;
        set
        {
            if (_rowMargin == value) return;
            _rowMargin = value;
            OnPropertyChanged();
        }
    }

    public Visibility AvatarVisibility => ShowAvatar ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// System rows never get a tail, even when ShowAvatar is true.
    /// </summary>
    public Visibility BubbleTailVisibility =>
        ShowAvatar && !IsSystem ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RatingBadgeVisibility =>
        ShowAvatar && HasRating && !IsSystem ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AvatarSpacerVisibility =>
        ShowAvatarSpacer ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// System rows collapse the avatar column and give it zero width, so a centered system bubble
    /// takes the full row.
    /// </summary>
    public Visibility AvatarColumnVisibility =>
        IsSystem ? Visibility.Collapsed : Visibility.Visible;
    public GridLength AvatarColumnWidth =>
        IsSystem ? new GridLength(0) : new GridLength(52);

    /// <summary>
    /// A deleted row always shows its placeholder text. Otherwise the text shows only for non-lot
    /// rows with body text that did not parse as emoji-only.
    /// </summary>
    public Visibility TextBodyVisibility =>
        IsDeleted || (!IsLot && !string.IsNullOrEmpty(BodyText) && AnimatedEmojis.Count == 0)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility AnimatedEmojiVisibility =>
        !IsDeleted && AnimatedEmojis.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Needs a positive ReplyToId. A reply made to a row that still has a temporary non-positive id
    /// stores null here, so no preview strip is shown.
    /// </summary>
    public Visibility ReplyPreviewVisibility =>
        !IsDeleted && ReplyToId is > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ReactionsVisibility =>
        !IsDeleted && Reactions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Время в метаданных (с пометкой «Edited» после правки).</summary>
    public string MetaTimeText { get; private set; } = "";

    /// <summary>Причина сбоя последней попытки загрузки медиа (для UI Retry).</summary>
    public string LinkLoadErrorText { get; private set; } = "";

    /// <summary>
    /// Always zero, yet NotifyReactionLayout still raises its change alongside the
    /// reaction-dependent properties.
    /// </summary>
    public Thickness BubbleOuterMargin => new(0);

    /// <summary>Время в пузыре, если нет реакций.</summary>
    public string InlineMetaTime =>
        Reactions.Count > 0 && !IsDeleted ? "" : MetaTimeText;

    /// <summary>Статус локальной доставки (своё сообщение).</summary>
    public string InlineMetaStatus =>
        Reactions.Count > 0 && !IsDeleted ? "" : DeliveryMark;

    /// <summary>
    /// Deleted rows switch to a separate frozen brush for the placeholder text, and MarkAsDeleted
    /// raises this property's change.
    /// </summary>
    public Brush BodyTextBrush => IsDeleted
        ? MarketBrushes.Freeze(138, 155, 176)
        : MarketBrushes.Freeze(242, 245, 250);

    /// <summary>
    /// Set only by SetEditedAt and copied by WithLot. MarkAsDeleted clears it so a deleted row
    /// shows the plain time.
    /// </summary>
    public bool IsEdited { get; private set; }

    /// <summary>
    /// Link rows never show a media caption, because for links the text after the URL is stored as
    /// LinkTitle.
    /// </summary>
    public Visibility MediaCaptionVisibility =>
        !IsDeleted && !IsLinkPreview && !string.IsNullOrEmpty(MediaCaption)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// All three players require the matching file kind from From and hide once
    /// SetMediaExpired(true) has run. SetMediaExpired raises these three changes.
    /// </summary>
    public Visibility ImagePreviewVisibility =>
        !IsDeleted && IsImageFile && !MediaExpired ? Visibility.Visible : Visibility.Collapsed;

    public Visibility VideoPlayerVisibility =>
        !IsDeleted && IsVideoFile && !MediaExpired ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AudioPlayerVisibility =>
        !IsDeleted && IsAudioFile && !MediaExpired ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LinkPreviewVisibility =>
        !IsDeleted && IsLinkPreview ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both flags are required. ApplyGroupInvite can set IsGroupInvite on a link row later, and
    /// ApplyBodyEdit recomputes it from the edited URL.
    /// </summary>
    public Visibility GroupInviteCardVisibility =>
        !IsDeleted && IsLinkPreview && IsGroupInvite ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Верхняя полоска с плиткой ресурса и текстом — не для групп-инвайтов (карточка «Группа создана»).</summary>
    public Visibility LinkMetaChromeVisibility =>
        !IsDeleted && IsLinkPreview && !IsGroupInvite ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Tracks only whether a thumb exists. The LinkThumb setter raises this change together with
    /// the poster visibilities.
    /// </summary>
    public Visibility LinkThumbVisibility =>
        LinkThumb != null ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LinkTitleVisibility =>
        !string.IsNullOrEmpty(LinkTitle) ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LinkDurationVisibility =>
        !string.IsNullOrEmpty(LinkDurationText) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Постер ссылки до воспроизведения.</summary>
    public Visibility LinkPosterVisibility
        => !IsDeleted && IsLinkPreview && !IsGroupInvite && !LinkEmbedActive
           && string.IsNullOrEmpty(LinkResolvedFileRel) && !MediaExpired
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The embedded player replaces the poster while SetLinkEmbedActive(true) is in effect. Group
    /// invites, expired media and deleted rows never embed.
    /// </summary>
    public Visibility LinkEmbedVisibility
        => !IsDeleted && IsLinkPreview && !IsGroupInvite && LinkEmbedActive && !MediaExpired
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The play button needs a playable provider and no active embed, no resolved local file and no
    /// expired media. After ApplyLinkResolved the native player takes its place.
    /// </summary>
    public Visibility LinkPlayVisibility =>
        !IsDeleted && IsLinkPreview && !IsGroupInvite && LinkCanPlay && !LinkEmbedActive
        && string.IsNullOrEmpty(LinkResolvedFileRel) && !MediaExpired
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Expired media shows a placeholder in place of the players and the poster, which all check
    /// MediaExpired.
    /// </summary>
    public Visibility MediaExpiredVisibility =>
        !IsDeleted && MediaExpired ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Shown when the play button is visible but no thumb has loaded, so a bare button stands in
    /// for the poster.
    /// </summary>
    public Visibility LinkPlayButtonFallbackVisibility =>
        LinkPlayVisibility == Visibility.Visible && LinkThumb == null
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The play glyph and the busy indicator are opposites that switch on LinkResolving.
    /// </summary>
    public Visibility LinkPlayGlyphVisibility =>
        LinkResolving ? Visibility.Collapsed : Visibility.Visible;

    public Visibility LinkResolvingVisibility =>
        LinkResolving ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>После «Play» — нативный плеер поверх постера/кнопки.</summary>
    public Visibility LinkVideoPlayerVisibility =>
        !IsDeleted && IsLinkPreview && !string.IsNullOrEmpty(LinkResolvedFileRel)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The label switches to the localized loading text while resolving; both strings come from
    /// Loc.
    /// </summary>
    public string LinkPlayLabel => LinkResolving
        ? Loc.Get("StrMarketMediaLoading")
        : Loc.Get("StrMarketLinkPlay");

    /// <summary>
    /// A load error is shown only until a resolved file exists. ApplyLinkResolved also clears the
    /// error text itself.
    /// </summary>
    public Visibility LinkLoadErrorVisibility =>
        !IsDeleted && IsLinkPreview && !string.IsNullOrEmpty(LinkLoadErrorText)
        && string.IsNullOrEmpty(LinkResolvedFileRel)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Maps the provider keys from GuessLinkProvider to display names, ignoring case. An empty key,
    /// "other", "garviria-group" or any unknown key falls back to the localized generic
    /// link-preview label.
    /// </summary>
    public string LinkProviderLabel
    {
        get
        {
            if (string.IsNullOrEmpty(LinkProvider)) return Loc.Get("StrMarketLinkPreview");
            return LinkProvider.Equals("youtube", StringComparison.OrdinalIgnoreCase)
                ? "YouTube"
                : LinkProvider.Equals("tiktok", StringComparison.OrdinalIgnoreCase)
                    ? "TikTok"
                    : LinkProvider.Equals("instagram", StringComparison.OrdinalIgnoreCase)
                        ? "Instagram"
                        : Loc.Get("StrMarketLinkPreview");
        }
    }

    /// <summary>
    /// Lot rows hide their card once they are deleted, and only the placeholder text remains.
    /// </summary>
    public Visibility LotVisibility =>
        !IsDeleted && IsLot ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The compact time on lots and captionless media or link rows is shown only while there are no
    /// reactions. Example: an image without a caption and with zero reactions shows it; adding one
    /// reaction hides it.
    /// </summary>
    public Visibility LotTimeVisibility =>
        !IsDeleted && Reactions.Count <= 0
        && (IsLot || ((IsImageFile || IsVideoFile || IsAudioFile || IsLinkPreview)
                      && string.IsNullOrEmpty(MediaCaption)))
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Playable link providers never offer a download, even if DownloadVisibility was set. Deleted
    /// rows hide it as well.
    /// </summary>
    public Visibility DownloadVisibilityEffective =>
        IsDeleted || (IsLinkPreview && IsPlayableLinkProvider(LinkProvider))
            ? Visibility.Collapsed
            : DownloadVisibility == Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;

    /// <summary>
    /// A status change also changes the mark glyph, its brush, its visibility and InlineMetaStatus,
    /// so all four are raised here.
    /// </summary>
    public MsgDelivery DeliveryStatus
    {
        get => _delivery;
        set
        {
            if (_delivery == value) return;
            _delivery = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DeliveryMark));
            OnPropertyChanged(nameof(DeliveryMarkVisibility));
            OnPropertyChanged(nameof(DeliveryMarkBrush));
            OnPropertyChanged(nameof(InlineMetaStatus));
        }
    }

    /// <summary>
    /// Sending, Sent and Failed each map to a mark. None and any other value give an empty string.
    /// </summary>
    public string DeliveryMark => DeliveryStatus switch
    {
        MsgDelivery.Sending => "…",
        MsgDelivery.Sent => "✓",
        MsgDelivery.Failed => "!",
        _ => ""
    };

    /// <summary>
    /// Only own rows show a mark. From gives other people's rows None, so they never show one.
    /// </summary>
    public Visibility DeliveryMarkVisibility =>
        IsMine && DeliveryStatus != MsgDelivery.None
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Sent and Failed each get their own frozen brush, and every other status uses the neutral
    /// one.
    /// </summary>
    public Brush DeliveryMarkBrush => DeliveryStatus switch
    {
        MsgDelivery.Sent => MarketBrushes.Freeze(91, 190, 255),
        MsgDelivery.Failed => MarketBrushes.Freeze(240, 106, 106),
        _ => MarketBrushes.Freeze(138, 155, 176)
    };

    /// <summary>
    /// Forwards to AvatarHelper.Invalidate with the same argument.
    /// </summary>
    public static void InvalidateAvatarCache(string? login = null)
        => AvatarHelper.Invalidate(login);

    /// <summary>
    /// Builds the optimistic row shown before the server confirms a send. It gets the caller's
    /// temporary id, a new ClientKey, the next LocalSeq and the Sending status. MarkSent or
    /// MarkFailed later settles it.
    /// </summary>
    public static MessageVm CreatePendingOutgoing(string body, string me, long tempId, MessageVm? replyTo = null)
    {
        // A null body is treated as empty, so the row still builds and shows no text.
        var raw = body ?? "";
        var text = raw;
        var isLink = false;
        var url = "";
        var host = "";
        var title = "";
        var caption = "";

        // For a link body the URL becomes LinkUrl and the text around it becomes LinkTitle, while
        // BodyText and MediaCaption stay empty. The host comes from the parsed absolute URI.
        if (TryParseLinkBody(raw, out url, out title))
        {
            isLink = true;
            text = "";
            if (Uri.TryCreate(url, UriKind.Absolute, out var linkUri))
                host = linkUri.Host;
        }

        var sender = me ?? "";
        // Local time stands in as CreatedAt and TimeText until MarkSent replaces them with the
        // server's time.
        var now = DateTime.Now;
        IReadOnlyList<string> emojis = Array.Empty<string>();
        // Emoji-only parsing is skipped for links, so a link body never turns into animated
        // emojis.
        if (!isLink && EmojiCatalog.TryParseEmojiOnly(text, out var parsedEmoji))
            emojis = parsedEmoji;

        var replyLogin = replyTo?.Sender ?? "";
        // An invite URL makes LinkProvider "garviria-group" and disables play. Other links get
        // their provider from GuessLinkProvider, and play depends on IsPlayableLinkProvider.
        var isGroupInvite = isLink && TryParseGroupInviteUrl(url, out _);
        // The initializer runs the property setters, so TimeText also fills MetaTimeText. Nobody
        // is subscribed yet, so no events reach a view. ReplyToId is kept only when the reply
        // target already has a positive server id.
        var vm = new MessageVm
        {
            Id = tempId,
            ClientKey = Guid.NewGuid(),
            LocalSeq = Interlocked.Increment(ref s_localSendSeq),
            RawBody = raw,
            Sender = sender,
            IsMine = true,
            BodyText = text,
            AnimatedEmojis = emojis,
            TimeText = FormatTime(now),
            CreatedAt = now,
            IsLinkPreview = isLink,
            IsGroupInvite = isGroupInvite,
            GroupInviteCode = isGroupInvite
                ? (TryParseGroupInviteUrl(url, out var inviteCode) ? inviteCode : "")
                : "",
            LinkUrl = url,
            LinkHost = host,
            LinkProvider = isLink
                ? (isGroupInvite ? "garviria-group" : GuessLinkProvider(host, url))
                : "",
            LinkCanPlay = isLink && !isGroupInvite
                          && IsPlayableLinkProvider(isGroupInvite ? "garviria-group" : GuessLinkProvider(host, url)),
            MediaCaption = caption,
            LinkTitle = isLink ? title : "",
            CardBrush = MarketBrushes.OwnBubbleBrush,
            BubbleAlign = HorizontalAlignment.Left,
            AvatarLetter = AvatarHelper.LettersFor(sender),
            AvatarBrush = AvatarHelper.BrushFor(sender),
            AvatarImage = AvatarHelper.GetBestAvatar(sender, 128),
            DeliveryStatus = MsgDelivery.Sending,
            ShowAvatar = true,
            BubbleCorners = new CornerRadius(18, 18, 18, 18),
            ReplyToId = replyTo is { Id: > 0 } ? replyTo.Id : null,
            ReplyToSender = replyLogin,
            ReplyToPreview = replyTo != null ? TruncatePreview(replyTo.GetCopyableText()) : "",
            ReplyAccentBrush = string.IsNullOrEmpty(replyLogin)
                ? MarketBrushes.Freeze(91, 190, 255)
                : AvatarHelper.BrushFor(replyLogin)
        };
        // Invite cards keep their own fixed layout, so only ordinary links get the default poster
        // box for their platform.
        if (isLink && !isGroupInvite) vm.EnsureDefaultLinkPosterSize();
        // Rating data is applied last, after the sender is known.
        MarketRatings.Apply(vm);
        return vm;
    }

    /// <summary>
    /// Confirms an optimistic row: it takes the server id, marks the row Sent and uses the server's
    /// time when it parses, otherwise the current local time. Reactions are applied only when the
    /// server returned some. They are passed with no login, so no chip is marked as the user's own.
    /// </summary>
    public void MarkSent(MarketMessageInfo msg)
    {
        Id = msg.Id;
        DeliveryStatus = MsgDelivery.Sent;
        var created = ParseCreated(msg.CreatedAt);
        if (created != null)
        {
            CreatedAt = created;
            TimeText = FormatTime(created);
        }
        else
        {
            TimeText = FormatTime(DateTime.Now);
        }
        if (msg.Reactions is { Count: > 0 })
            ApplyReactions(msg.Reactions, null);
    }

    /// <summary>
    /// Only the status changes. The temporary id and content stay so the row can still be shown and
    /// matched.
    /// </summary>
    public void MarkFailed() => DeliveryStatus = MsgDelivery.Failed;

    /// <summary>
    /// True while sending or after a failure, and also for any row whose Id is negative, whatever
    /// its status.
    /// </summary>
    public bool IsLocalOnly => DeliveryStatus is MsgDelivery.Sending or MsgDelivery.Failed || Id < 0;

    /// <summary>
    /// Builds a row from a server message. The lowercased kind selects the file, link, system or
    /// lot handling, and the row is mine when the sender equals the given login, ignoring case.
    /// After construction it applies reactions, ratings, edit time and deletion in that order, then
    /// restores any cached link resolution.
    /// </summary>
    public static MessageVm From(MarketMessageInfo m, string me, AppSettings settings)
    {
        var kind = (m.Kind ?? "").ToLowerInvariant();
        var mine = !string.IsNullOrEmpty(me)
                   && string.Equals(m.Sender, me, StringComparison.OrdinalIgnoreCase);

        var fileName = m.FileName;
        var fileRel = m.FileRel;
        var downloadVis = Visibility.Collapsed;
        var isSystem = kind == "system";
        // A "lot" message without lot data is not treated as a lot. It falls through to the link
        // and text parsing below.
        var isLot = kind == "lot" && m.Lot != null;
        var isImageFile = false;
        var isVideoFile = false;
        var isAudioFile = false;
        var isLink = false;
        var caption = "";

        var bodyText = m.Body ?? "";
        var linkUrl = "";
        var linkHost = "";
        var linkProvider = "";
        var linkCanPlay = false;
        var isGroupInvite = false;
        var groupInviteCode = "";
        // File rows use the body as the file name when FileName is null, and take their type from
        // the lowercased extension. A download is offered only when the server gave a FileRel.
        if (kind == "file")
        {
            fileName ??= m.Body;
            var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            isImageFile = MediaSendWindow.IsImageExt(ext);
            isVideoFile = MediaSendWindow.IsVideoExt(ext);
            isAudioFile = MediaSendWindow.IsAudioExt(ext);
            if (!string.IsNullOrEmpty(fileRel))
                downloadVis = Visibility.Visible;
            // For media the body counts as a caption only when it differs from the file name,
            // ignoring case. Example: body "photo.jpg" with file name "photo.jpg" gives no
            // caption. Other files show the file name as their text.
            if (isImageFile || isVideoFile || isAudioFile)
            {
                if (!string.IsNullOrEmpty(m.Body)
                    && !string.Equals(m.Body, fileName, StringComparison.OrdinalIgnoreCase))
                    caption = m.Body;
                bodyText = "";
            }
            else
                bodyText = fileName ?? m.Body ?? "";
        }
        else if (!isSystem && !isLot && TryParseLinkBody(bodyText, out linkUrl, out caption))
        {
            // For links the text beside the URL is kept in caption and later becomes LinkTitle,
            // not MediaCaption.
            isLink = true;
            if (Uri.TryCreate(linkUrl, UriKind.Absolute, out var linkUri))
                linkHost = linkUri.Host;
            bodyText = "";
        }
        else if (isSystem)
        {
            bodyText = m.Body ?? "";
        }

        if (isLink)
        {
            // Play is allowed only for the three whitelisted providers. The group-invite check
            // below can still override both values.
            linkProvider = GuessLinkProvider(linkHost, linkUrl);
            linkCanPlay = IsPlayableLinkProvider(linkProvider);
            // Без автоматических GET по time_query/hqdefault — только поштучный resolve (play).
        }

        // Invite URLs win over the host guess: the provider becomes "garviria-group" and play is
        // turned off.
        if (isLink && TryParseGroupInviteUrl(linkUrl, out var groupCode))
        {
            isGroupInvite = true;
            groupInviteCode = groupCode;
            linkProvider = "garviria-group";
            linkCanPlay = false;
        }

        var lotId = 0L;
        string? lotTitle = null;
        string? lotDescription = null;
        string? lotPrice = null;
        var lotPriceDisplay = "";
        var lotAudience = "";
        string? lotSeller = null;
        string? lotStatus = null;
        var lotCursor = System.Windows.Input.Cursors.Arrow;
        // Lot rows show the card in place of body text and use a hand cursor. The audience comes
        // from the channel, and the price is shown through FormatLotPrice.
        if (isLot && m.Lot is { } lot)
        {
            lotId = lot.Id;
            lotTitle = lot.Title;
            lotDescription = lot.Description;
            lotPrice = lot.Price;
            lotSeller = lot.Seller;
            lotStatus = lot.Status;
            lotAudience = AudienceForChannel(m.Channel, me);
            lotPriceDisplay = FormatLotPrice(lot.Price);
            lotCursor = System.Windows.Input.Cursors.Hand;
            bodyText = "";
        }

        IReadOnlyList<string> animatedEmojis = Array.Empty<string>();
        // Only plain text rows can become emoji-only; system, lot, media, file-type and link rows
        // keep their text or card.
        if (!isSystem && !isLot && !isImageFile && !isVideoFile && !isAudioFile && !isLink
            && EmojiCatalog.TryParseEmojiOnly(bodyText, out var parsedEmoji))
            animatedEmojis = parsedEmoji;

        // System rows use the system brush whatever the sender; otherwise the own or other bubble
        // brush depends on mine.
        var card = isSystem
            ? MarketBrushes.SystemBubbleBrush
            : mine ? MarketBrushes.OwnBubbleBrush : MarketBrushes.OtherBubbleBrush;

        var sender = m.Sender ?? "";
        var letter = AvatarHelper.LettersFor(sender);
        var brush = AvatarHelper.BrushFor(sender);
        // System rows get no avatar image, and their column collapses anyway.
        var image = isSystem ? null : AvatarHelper.GetBestAvatar(sender, 128);

        var replyLogin = m.ReplyTo?.Sender ?? "";
        var replyPreview = TruncatePreview(m.ReplyTo?.Body);

        // Uses the explicit ReplyToId when it is positive, otherwise the embedded reply's id when
        // positive, otherwise null.
        var replyToId = m.ReplyToId is { } rid && rid > 0
            ? rid
            : (m.ReplyTo is { Id: > 0 } reply ? reply.Id : (long?)null);

        // MediaExpired is true when the server says so, or when a file row has a name but no
        // FileRel to fetch. DeliveryStatus is Sent for own rows and None for others.
        var vm = new MessageVm
        {
            Id = m.Id,
            ClientKey = Guid.NewGuid(),
            RawBody = m.Body ?? "",
            Sender = sender,
            IsMine = mine,
            IsSystem = isSystem,
            IsLot = isLot,
            IsImageFile = isImageFile,
            IsVideoFile = isVideoFile,
            IsAudioFile = isAudioFile,
            IsLinkPreview = isLink,
            IsGroupInvite = isGroupInvite,
            GroupInviteCode = isGroupInvite ? groupInviteCode : "",
            CreatedAt = ParseCreated(m.CreatedAt),
            BodyText = bodyText,
            AnimatedEmojis = animatedEmojis,
            TimeText = FormatTime(ParseCreated(m.CreatedAt)),
            FileRel = fileRel,
            FileName = fileName,
            MediaCaption = isLink ? "" : caption,
            LinkUrl = linkUrl,
            LinkHost = linkHost,
            LinkProvider = linkProvider,
            LinkCanPlay = linkCanPlay,
            LinkTitle = isLink ? caption : "",
            MediaExpired = m.MediaExpired
                           || (kind == "file" && string.IsNullOrEmpty(fileRel)
                               && !string.IsNullOrEmpty(fileName)),
            CardBrush = card,
            CardCursor = lotCursor,
            BubbleAlign = isSystem ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            AvatarImage = image,
            AvatarLetter = letter,
            AvatarBrush = brush,
            DownloadVisibility = downloadVis,
            DeliveryStatus = mine ? MsgDelivery.Sent : MsgDelivery.None,
            ShowAvatar = !isSystem,
            LotId = lotId,
            LotTitle = lotTitle,
            LotDescription = lotDescription,
            LotPrice = lotPrice,
            LotPriceDisplay = lotPriceDisplay,
            LotAudience = lotAudience,
            LotSeller = lotSeller,
            LotStatus = lotStatus,
            ReplyToId = replyToId,
            ReplyToSender = replyLogin,
            ReplyToPreview = replyPreview,
            ReplyAccentBrush = string.IsNullOrEmpty(replyLogin)
                ? MarketBrushes.Freeze(91, 190, 255)
                : AvatarHelper.BrushFor(replyLogin)
        };
        // Reactions are marked as the user's own by comparing each login with me, ignoring case.
        vm.ApplyReactions(m.Reactions, me);
        MarketRatings.Apply(vm);
        // The edit time is applied after construction so the Edited prefix goes onto the created
        // time already set.
        var editedAt = ParseCreated(m.EditedAt);
        if (editedAt is { } editedWhen)
            vm.SetEditedAt(editedWhen);
        // Deletion runs last among these steps, so it clears reactions, edit state and link data
        // set just before.
        if (m.Deleted)
            vm.MarkAsDeleted();
        // Restores a link's earlier result from LinkMediaLocalCache, keyed by the URL that
        // ApplyLinkResolved stored. A cached title only fills an empty LinkTitle.
        if (isLink && !isGroupInvite)
        {
            vm.EnsureDefaultLinkPosterSize();
            if (LinkMediaLocalCache.TryGetResolved(
                    linkUrl, out var cachedRel, out var cachedName, out var cachedTitle))
            {
                if (string.IsNullOrEmpty(vm.LinkTitle) && !string.IsNullOrEmpty(cachedTitle))
                    vm.ApplyLinkMeta(null, cachedTitle, null, null, vm.LinkCanPlay, null);
                // Файл на диске — нативный плеер (как после download), не YouTube IFrame.
                if (MarketService.TryPeekCachedAttachment(cachedRel, cachedName) != null)
                    vm.ApplyLinkResolved(cachedRel, cachedName, cachedTitle);
            }
        }
        return vm;
    }

    /// <summary>
    /// Редактирование своего сообщения возможно в течение 10 мин. A message still sending has only
    /// a temporary id that names nothing on the server, so its window opens once it is sent.
    /// </summary>
    public bool IsWithinEditWindow()
    {
        // Deleted, system, lot and other people's rows, rows without CreatedAt and rows still
        // sending are never editable.
        if (IsDeleted || !CreatedAt.HasValue || IsSystem || IsLot || !IsMine
            || DeliveryStatus == MsgDelivery.Sending)
            return false;
        // Measured from CreatedAt in local time. Example: a message sent 9 minutes ago is
        // editable; one sent 11 minutes ago is not.
        return DateTime.Now - CreatedAt.Value <= TimeSpan.FromMinutes(10);
    }

    /// <summary>Мягкое удаление на сервере завершилось; bubble остаётся как заглушка.</summary>
    public void MarkAsDeleted()
    {
        // Runs once. A second call returns at once and raises nothing.
        if (IsDeleted) return;

        IsDeleted = true;
        RawBody = "";
        BodyText = Loc.Get("StrMarketMessageDeleted");
        AnimatedEmojis = [];

        // LinkUrl is cleared before LinkThumb, so the thumb setter's poster-size step sees no
        // vertical-platform URL and leaves the box alone.
        IsLinkPreview = false;
        LinkEmbedActive = false;
        LinkUrl = "";
        LinkHost = "";
        LinkTitle = "";
        LinkAuthor = "";
        LinkProvider = "";
        LinkDurationText = "";
        LinkCanPlay = false;
        LinkResolving = false;
        LinkResolvedFileRel = null;
        LinkResolvedFileName = null;
        LinkThumb = null;
        LinkLoadErrorText = "";
        MediaCaption = "";
        // With IsEdited cleared, RefreshMetaTime shows the plain time without the Edited prefix.
        IsEdited = false;
        RefreshMetaTime();

        // Called after IsDeleted is set, so ApplyReactions takes its deleted path and leaves
        // Reactions empty.
        ApplyReactions([], null);

        // The changed members are private-set or computed, so each one, and every visibility that
        // reads them, is announced here by hand.
        OnPropertyChanged(nameof(IsDeleted));
        OnPropertyChanged(nameof(BodyText));
        OnPropertyChanged(nameof(BodyTextBrush));
        OnPropertyChanged(nameof(RawBody));
        OnPropertyChanged(nameof(AnimatedEmojis));
        OnPropertyChanged(nameof(AnimatedEmojiVisibility));
        OnPropertyChanged(nameof(TextBodyVisibility));
        OnPropertyChanged(nameof(IsLinkPreview));
        OnPropertyChanged(nameof(LinkPreviewVisibility));
        OnPropertyChanged(nameof(BubbleMaxWidth));
        OnPropertyChanged(nameof(LinkEmbedActive));
        OnPropertyChanged(nameof(LinkEmbedVisibility));
        OnPropertyChanged(nameof(LinkPosterVisibility));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
        OnPropertyChanged(nameof(LinkVideoPlayerVisibility));
        OnPropertyChanged(nameof(LinkProviderLabel));
        OnPropertyChanged(nameof(LinkLoadErrorVisibility));
        OnPropertyChanged(nameof(MediaCaption));
        OnPropertyChanged(nameof(MediaCaptionVisibility));
        OnPropertyChanged(nameof(ImagePreviewVisibility));
        OnPropertyChanged(nameof(VideoPlayerVisibility));
        OnPropertyChanged(nameof(AudioPlayerVisibility));
        OnPropertyChanged(nameof(LotVisibility));
        OnPropertyChanged(nameof(LotTimeVisibility));
        OnPropertyChanged(nameof(ReplyPreviewVisibility));
        OnPropertyChanged(nameof(DownloadVisibilityEffective));
        OnPropertyChanged(nameof(MediaExpiredVisibility));
    }

    /// <summary>
    /// Merges resolved link metadata into a live link row. Blank strings and non-positive numbers
    /// leave the current values alone. Calls on non-link or deleted rows are ignored.
    /// </summary>
    public void ApplyLinkMeta(
        string? provider,
        string? title,
        string? author,
        int? durationSec,
        bool canPlay,
        ImageSource? thumb,
        int naturalW = 0,
        int naturalH = 0)
    {
        if (!IsLinkPreview || IsDeleted) return;

        if (!string.IsNullOrWhiteSpace(provider)) LinkProvider = provider.Trim();
        if (!string.IsNullOrWhiteSpace(title)) LinkTitle = title.Trim();
        if (!string.IsNullOrWhiteSpace(author)) LinkAuthor = author.Trim();
        // Durations of an hour or more use h:mm:ss, shorter ones m:ss. Example: 3725 s gives 1,
        // then 125 / 60 = 2 and 5 seconds, so "1:02:05"; 95 s gives "1:35".
        if (durationSec is > 0)
        {
            var d = durationSec.Value;
            // m:ss / h:mm:ss
            LinkDurationText = d >= 3600
                ? $"{d / 3600}:{d % 3600 / 60:D2}:{d % 60:D2}"
                : $"{d / 60}:{d % 60:D2}";
        }

        // The provider may have changed just above, so play is recomputed: canPlay from the caller
        // is only honored for "youtube", "tiktok" or "instagram", matched exactly and
        // case-sensitively.
        LinkCanPlay = canPlay && IsPlayableLinkProvider(LinkProvider);
        // A natural size is applied only when both sides are positive.
        if (naturalW > 0 && naturalH > 0)
            SetLinkPosterSize(naturalW, naturalH);
        // The thumb may be cropped for portrait URLs before it is stored, and the LinkThumb setter
        // then recomputes the poster box. Without a thumb or a natural width, the platform default
        // box is used.
        if (thumb != null)
        {
            thumb = LinkThumbFetcher.MaybeCropPortrait(LinkUrl, thumb);
            LinkThumb = thumb;
        }
        else if (naturalW <= 0)
            EnsureDefaultLinkPosterSize();

        // These members have private setters or are computed, so their changes are raised here in
        // one batch.
        OnPropertyChanged(nameof(LinkProvider));
        OnPropertyChanged(nameof(LinkTitle));
        OnPropertyChanged(nameof(LinkAuthor));
        OnPropertyChanged(nameof(LinkDurationText));
        OnPropertyChanged(nameof(LinkCanPlay));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
        OnPropertyChanged(nameof(LinkPosterVisibility));
        OnPropertyChanged(nameof(LinkTitleVisibility));
        OnPropertyChanged(nameof(LinkDurationVisibility));
        OnPropertyChanged(nameof(LinkProviderLabel));
        OnPropertyChanged(nameof(LinkPlayLabel));
    }

    /// <summary>Рамка рекламной карточки (YT широкая, TikTok узкая).</summary>
    public void EnsureDefaultLinkPosterSize()
    {
        // Vertical platforms get a box fitted by VideoPosterHelper with no natural size and the
        // 280 and 434 limits. Every other link gets the fixed 616 by 336 frame.
        if (VideoPosterHelper.IsVerticalPlatformUrl(LinkUrl))
        {
            var box = VideoPosterHelper.FitLinkPreviewBox(LinkUrl, 0, 0, 280d, 434d);
            ApplyLinkPosterBox(box);
            return;
        }
        ApplyLinkPosterBox(new Size(616d, 336d));
    }

    /// <summary>
    /// Рекламная карточка: рамка по площадке; для вертикальных площадок учитываются размеры обложки,
    /// для остальных рамка фиксированная.
    /// </summary>
    public void SetLinkPosterSize(int naturalW, int naturalH)
    {
        // Only vertical-platform URLs use the natural size. For any other URL the natural size is
        // ignored and the box is always 616 by 336.
        if (VideoPosterHelper.IsVerticalPlatformUrl(LinkUrl))
        {
            var box = VideoPosterHelper.FitLinkPreviewBox(LinkUrl, naturalW, naturalH, 280d, 434d);
            ApplyLinkPosterBox(box);
            return;
        }

        ApplyLinkPosterBox(new Size(616d, 336d));
    }

    /// <summary>
    /// Applies a new poster box and announces every size that depends on it: card width, bubble
    /// width, embed host height and the portrait flag.
    /// </summary>
    private void ApplyLinkPosterBox(Size box)
    {
        // Changes under half a pixel on both axes are ignored, so repeated sizing causes no layout
        // events.
        if (Math.Abs(LinkPosterWidth - box.Width) < 0.5 && Math.Abs(LinkPosterHeight - box.Height) < 0.5)
            return;
        LinkPosterWidth = box.Width;
        LinkPosterHeight = box.Height;
        OnPropertyChanged(nameof(LinkPosterWidth));
        OnPropertyChanged(nameof(LinkPosterHeight));
        OnPropertyChanged(nameof(LinkCardWidth));
        OnPropertyChanged(nameof(BubbleMaxWidth));
        OnPropertyChanged(nameof(LinkEmbedHostHeight));
        OnPropertyChanged(nameof(LinkIsPortrait));
    }

    /// <summary>
    /// Called from the LinkThumb setter. Vertical-platform URLs always return to the default box
    /// whatever the bitmap size.
    /// </summary>
    private void UpdateLinkPosterSizeFromThumb()
    {
        if (VideoPosterHelper.IsVerticalPlatformUrl(LinkUrl))
        {
            EnsureDefaultLinkPosterSize();
            return;
        }
        // Only a BitmapSource with positive pixel dimensions resizes the box. Other ImageSource
        // kinds and a null thumb leave it as it is.
        if (_linkThumb is BitmapSource bmp && bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
            SetLinkPosterSize(bmp.PixelWidth, bmp.PixelHeight);
    }

    /// <summary>
    /// Switching to the embedded player ends any resolving state and resets the poster box, which
    /// changes LinkEmbedHostHeight by LinkEmbedChromeHeight. Example: a 336 px poster gives 336 +
    /// 40 = 376.
    /// </summary>
    public void SetLinkEmbedActive(bool active)
    {
        if (LinkEmbedActive == active) return;
        LinkEmbedActive = active;
        if (active)
        {
            LinkResolving = false;
            EnsureDefaultLinkPosterSize();
        }
        OnPropertyChanged(nameof(LinkEmbedActive));
        OnPropertyChanged(nameof(LinkEmbedVisibility));
        OnPropertyChanged(nameof(LinkEmbedHostHeight));
        OnPropertyChanged(nameof(LinkPosterVisibility));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
        OnPropertyChanged(nameof(LinkPlayGlyphVisibility));
        OnPropertyChanged(nameof(LinkResolvingVisibility));
        OnPropertyChanged(nameof(LinkResolving));
    }

    /// <summary>
    /// Expiring drops the embed, the thumb and the resolved file, so only the expired placeholder
    /// remains. Clearing the flag later does not bring them back.
    /// </summary>
    public void SetMediaExpired(bool expired)
    {
        if (MediaExpired == expired) return;
        MediaExpired = expired;
        if (expired)
        {
            LinkEmbedActive = false;
            LinkThumb = null;
            LinkResolvedFileRel = null;
        }
        OnPropertyChanged(nameof(MediaExpired));
        OnPropertyChanged(nameof(MediaExpiredVisibility));
        OnPropertyChanged(nameof(LinkEmbedVisibility));
        OnPropertyChanged(nameof(LinkPosterVisibility));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkResolvedFileRel));
        OnPropertyChanged(nameof(LinkVideoPlayerVisibility));
        OnPropertyChanged(nameof(ImagePreviewVisibility));
        OnPropertyChanged(nameof(VideoPlayerVisibility));
        OnPropertyChanged(nameof(AudioPlayerVisibility));
        OnPropertyChanged(nameof(DownloadVisibilityEffective));
    }

    /// <summary>
    /// Toggles the busy state of the play button; repeated calls with the same value do nothing.
    /// </summary>
    public void SetLinkResolving(bool resolving)
    {
        if (LinkResolving == resolving) return;
        LinkResolving = resolving;
        OnPropertyChanged(nameof(LinkResolving));
        OnPropertyChanged(nameof(LinkPlayLabel));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPlayGlyphVisibility));
        OnPropertyChanged(nameof(LinkResolvingVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
    }

    /// <summary>
    /// The error text comes from MediaLoadErrorCodes.FormatUi for the code, and resolving stops.
    /// There is no equality check, so each call raises all the listed events again.
    /// </summary>
    public void SetLinkLoadError(int code, string? detail = null)
    {
        LinkLoadErrorText = MediaLoadErrorCodes.FormatUi(code);
        LinkResolving = false;
        OnPropertyChanged(nameof(LinkLoadErrorText));
        OnPropertyChanged(nameof(LinkLoadErrorVisibility));
        OnPropertyChanged(nameof(LinkResolving));
        OnPropertyChanged(nameof(LinkPlayLabel));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPlayGlyphVisibility));
        OnPropertyChanged(nameof(LinkResolvingVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
    }

    public void ClearLinkLoadError()
    {
        // Does nothing when there is no error, so calling it before each attempt costs nothing.
        if (string.IsNullOrEmpty(LinkLoadErrorText)) return;
        LinkLoadErrorText = "";
        OnPropertyChanged(nameof(LinkLoadErrorText));
        OnPropertyChanged(nameof(LinkLoadErrorVisibility));
    }

    /// <summary>
    /// Switches a link row to the native player for a downloaded file and stores the result in
    /// LinkMediaLocalCache so From can restore it later.
    /// </summary>
    public void ApplyLinkResolved(string fileRel, string fileName, string? title)
    {
        // A blank relative path is ignored, and no state changes.
        if (string.IsNullOrWhiteSpace(fileRel)) return;
        LinkResolvedFileRel = fileRel;
        // Falls back to the last path segment. Example: fileRel "media/a1/clip.mp4" with a blank
        // name gives "clip.mp4".
        LinkResolvedFileName = string.IsNullOrWhiteSpace(fileName)
            ? Path.GetFileName(fileRel)
            : fileName;
        LinkResolving = false;
        LinkLoadErrorText = "";
        // A resolved title only fills an empty LinkTitle and never replaces one already shown.
        if (!string.IsNullOrWhiteSpace(title) && string.IsNullOrEmpty(LinkTitle))
            LinkTitle = title.Trim();
        // The cache is keyed by LinkUrl and is skipped when the row has no URL.
        if (!string.IsNullOrEmpty(LinkUrl))
            LinkMediaLocalCache.RememberResolved(LinkUrl, fileRel, LinkResolvedFileName, LinkTitle);
        OnPropertyChanged(nameof(LinkResolvedFileRel));
        OnPropertyChanged(nameof(LinkResolvedFileName));
        OnPropertyChanged(nameof(LinkResolving));
        OnPropertyChanged(nameof(LinkPlayLabel));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
        OnPropertyChanged(nameof(LinkPosterVisibility));
        OnPropertyChanged(nameof(LinkVideoPlayerVisibility));
        OnPropertyChanged(nameof(LinkTitle));
        OnPropertyChanged(nameof(LinkTitleVisibility));
        OnPropertyChanged(nameof(LinkPlayGlyphVisibility));
        OnPropertyChanged(nameof(LinkResolvingVisibility));
        OnPropertyChanged(nameof(LinkLoadErrorText));
        OnPropertyChanged(nameof(LinkLoadErrorVisibility));
    }

    /// <summary>
    /// Marks the row edited and shows the edit time in place of the send time. Deleted rows are
    /// left alone.
    /// </summary>
    public void SetEditedAt(DateTime editedAt)
    {
        if (IsDeleted) return;
        IsEdited = true;
        TimeText = FormatTime(editedAt);
        // The TimeText setter returns early when the formatted time is unchanged, so this explicit
        // call makes sure the Edited prefix still appears.
        RefreshMetaTime();
        OnPropertyChanged(nameof(IsEdited));
    }

    /// <summary>
    /// Prefixes the localized Edited label and a space when IsEdited is set; otherwise it copies
    /// the plain time.
    /// </summary>
    private void RefreshMetaTime()
    {
        MetaTimeText = IsEdited
            ? Loc.Get("StrMarketEdited") + " " + _timeText
            : _timeText;
        OnPropertyChanged(nameof(MetaTimeText));
        OnPropertyChanged(nameof(InlineMetaTime));
    }

    /// <summary>
    /// Applies a new body to a live row. Lot rows keep their card and only store the new raw body.
    /// Other rows reparse the body as a link, emoji-only or plain text and reset every link-derived
    /// value.
    /// </summary>
    public void ApplyBodyEdit(string newBody, DateTime? editedAt = null)
    {
        if (IsDeleted) return;

        if (IsLot)
        {
            BodyText = "";
            AnimatedEmojis = [];
            RawBody = newBody ?? "";

            // A missing edit time falls back to the current local time.
            SetEditedAt(editedAt ?? DateTime.Now);

            OnPropertyChanged(nameof(RawBody));
            OnPropertyChanged(nameof(BodyText));
            OnPropertyChanged(nameof(TextBodyVisibility));
            return;
        }

        var raw = newBody ?? "";
        RawBody = raw;

        var isLink = false;
        var url = "";
        var host = "";
        var caption = "";
        var text = raw;
        IReadOnlyList<string> emojis = Array.Empty<string>();

        // Parsing follows the same rules as the factories: a link wins, and only non-link text is
        // checked for emoji-only.
        if (TryParseLinkBody(raw, out url, out caption))
        {
            isLink = true;
            text = "";
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                host = uri.Host;
        }
        else if (EmojiCatalog.TryParseEmojiOnly(text, out var parsedEmoji))
            emojis = parsedEmoji;

        BodyText = text;
        AnimatedEmojis = emojis;
        IsLinkPreview = isLink;
        LinkUrl = url;
        LinkHost = host;
        MediaCaption = isLink ? "" : caption;
        var editGroupCode = "";
        // The invite state is recomputed from the new URL. The group lookup result is dropped, so
        // ApplyGroupInvite must run again for a changed invite.
        var isGroupInvite = isLink && TryParseGroupInviteUrl(url, out editGroupCode);
        IsGroupInvite = isGroupInvite;
        GroupInviteCode = isGroupInvite ? editGroupCode : "";
        GroupInviteItem = null;
        GroupInviteIsMember = false;
        LinkProvider = isLink
            ? (isGroupInvite ? "garviria-group" : GuessLinkProvider(host, url))
            : "";
        LinkCanPlay = isLink && !isGroupInvite && IsPlayableLinkProvider(LinkProvider);
        LinkTitle = isLink ? caption : "";
        LinkAuthor = "";
        LinkDurationText = "";
        // Resolving, the resolved file and the thumb all belong to the old URL, so they are
        // cleared; a new preview has to be fetched for the edited link.
        LinkResolving = false;
        LinkResolvedFileRel = null;
        LinkResolvedFileName = null;
        LinkThumb = null;

        // Runs before the batch of notifications below. SetEditedAt raises its own time and
        // IsEdited changes.
        SetEditedAt(editedAt ?? DateTime.Now);

        OnPropertyChanged(nameof(RawBody));
        OnPropertyChanged(nameof(BodyText));
        OnPropertyChanged(nameof(AnimatedEmojis));
        OnPropertyChanged(nameof(IsLinkPreview));
        OnPropertyChanged(nameof(IsGroupInvite));
        OnPropertyChanged(nameof(GroupInviteCode));
        OnPropertyChanged(nameof(GroupInviteItem));
        OnPropertyChanged(nameof(GroupInviteIsMember));
        OnPropertyChanged(nameof(GroupInviteCardVisibility));
        OnPropertyChanged(nameof(LinkMetaChromeVisibility));
        OnPropertyChanged(nameof(LinkCardWidth));
        OnPropertyChanged(nameof(LinkCardPadding));
        OnPropertyChanged(nameof(BubbleMaxWidth));
        OnPropertyChanged(nameof(LinkUrl));
        OnPropertyChanged(nameof(LinkHost));
        OnPropertyChanged(nameof(LinkProvider));
        OnPropertyChanged(nameof(LinkCanPlay));
        OnPropertyChanged(nameof(LinkTitle));
        OnPropertyChanged(nameof(LinkAuthor));
        OnPropertyChanged(nameof(LinkDurationText));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPosterVisibility));
        OnPropertyChanged(nameof(LinkEmbedVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
        OnPropertyChanged(nameof(LinkVideoPlayerVisibility));
        OnPropertyChanged(nameof(LinkProviderLabel));
        OnPropertyChanged(nameof(LinkPlayLabel));
        OnPropertyChanged(nameof(MediaCaption));
        OnPropertyChanged(nameof(TextBodyVisibility));
        OnPropertyChanged(nameof(AnimatedEmojiVisibility));
        OnPropertyChanged(nameof(LinkPreviewVisibility));
        OnPropertyChanged(nameof(MediaCaptionVisibility));
        OnPropertyChanged(nameof(LotTimeVisibility));
        OnPropertyChanged(nameof(LinkTitleVisibility));
        OnPropertyChanged(nameof(LinkDurationVisibility));
    }

    /// <summary>
    /// Refreshes the row from the server's copy of its message after an edit: a deleted copy
    /// leaves the placeholder, a new body is reparsed through ApplyBodyEdit with the server's edit
    /// time (now when it sent none). The echo of this client's own edit carries the body the row
    /// already shows, so only its edit time is taken and the loaded link preview stays.
    /// </summary>
    public void ApplyServer(MarketMessageInfo msg)
    {
        if (msg.Deleted)
        {
            MarkAsDeleted();
            return;
        }
        var editedAt = ParseCreated(msg.EditedAt);
        // Compared ordinally, with a null server body counted as empty, so any change in case or
        // spacing counts as an edit.
        if (string.Equals(msg.Body ?? "", RawBody, StringComparison.Ordinal))
        {
            if (editedAt is { } when)
                SetEditedAt(when);
            return;
        }
        ApplyBodyEdit(msg.Body ?? "", editedAt);
    }

    /// <summary>Снимок реакций UI → RPC (для оптимистичного toggle и откатов).</summary>
    public IReadOnlyList<MarketReactionInfo> CaptureReactions()
    {
        // Copies each chip's logins into new lists, so later changes to the chips do not alter the
        // snapshot, which can be passed back to ApplyReactions.
        var list = new List<MarketReactionInfo>(Reactions.Count);
        foreach (var chip in Reactions)
            list.Add(new MarketReactionInfo
            {
                Emoji = chip.Emoji,
                Users = chip.Users.Select(u => u.Login).ToList()
            });
        return list;
    }

    /// <summary>Оптимистично переключает реакцию текущего пользователя.</summary>
    public void ToggleOwnReactionOptimistic(string emoji, string me)
    {
        // Ignored on deleted rows or when the emoji or login is blank.
        if (IsDeleted || string.IsNullOrWhiteSpace(emoji) || string.IsNullOrWhiteSpace(me))
            return;

        // Read from the chips' Mine flags, so it is only accurate when the last ApplyReactions
        // call used the same login.
        var had = Reactions.Any(c => c.Mine
            && string.Equals(c.Emoji, emoji, StringComparison.Ordinal));

        // Rebuilds the list with the user removed from every chip and drops chips that become
        // empty, so a user holds at most one reaction.
        var list = new List<MarketReactionInfo>();
        foreach (var chip in Reactions)
        {
            var users = chip.Users
                .Select(u => u.Login)
                .Where(u => !string.Equals(u, me, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (users.Count == 0)
                continue;
            list.Add(new MarketReactionInfo { Emoji = chip.Emoji, Users = users });
        }

        // When the user did not already have this emoji, they are added to it. Example: A [me, x]
        // and B [y]; toggling B gives A [x] and B [y, me], while toggling A gives A [x] and B [y].
        if (!had)
        {
            var target = list.FirstOrDefault(r => string.Equals(r.Emoji, emoji, StringComparison.Ordinal));
            if (target != null)
            {
                var usersList = target.Users.ToList();
                usersList.Add(me);
                // The updated chip is removed and added again, so it moves to the end of the list.
                list.RemoveAll(r => string.Equals(r.Emoji, emoji, StringComparison.Ordinal));
                list.Add(new MarketReactionInfo { Emoji = emoji, Users = usersList });
            }
            else
                list.Add(new MarketReactionInfo { Emoji = emoji, Users = [me] });
        }

        // ApplyReactions redraws all the chips and recomputes each Mine flag for this login.
        ApplyReactions(list, me);
    }

    /// <summary>
    /// Replaces all chips with the given reactions. Reactions with an empty emoji or no users are
    /// skipped, blank logins are dropped, and a chip is kept only if it still has at least one
    /// user.
    /// </summary>
    public void ApplyReactions(IReadOnlyList<MarketReactionInfo>? reactions, string? me)
    {
        // Clearing comes first, so every path, including the deleted and empty ones, leaves only
        // the new set.
        Reactions.Clear();
        // Soft-deleted rows must not show reaction pills (server already returns empty).
        if (IsDeleted)
        {
            NotifyReactionLayout();
            return;
        }
        if (reactions == null || reactions.Count == 0)
        {
            NotifyReactionLayout();
            return;
        }
        foreach (var reaction in reactions)
        {
            if (string.IsNullOrEmpty(reaction.Emoji) || reaction.Users is not { Count: > 0 })
                continue;

            // A chip is the user's own when any of its logins matches me, ignoring case. With a
            // null or empty me, no chip is marked.
            var mine = !string.IsNullOrEmpty(me)
                       && reaction.Users.Any(u => string.Equals(u, me, StringComparison.OrdinalIgnoreCase));

            var chip = new ReactionChipVm
            {
                Owner = this,
                Emoji = reaction.Emoji,
                Mine = mine,
                ChipBrush = mine
                    ? MarketBrushes.Freeze(61, 106, 148)
                    : MarketBrushes.Freeze(42, 58, 76)
            };

            for (var i = 0; i < reaction.Users.Count; i++)
            {
                var u = reaction.Users[i];
                if (string.IsNullOrWhiteSpace(u)) continue;
                // Each avatar after the first original entry is pulled 6 px left, so the avatars
                // overlap into a stack.
                chip.Users.Add(new ReactionUserVm
                {
                    Login = u,
                    AvatarImage = AvatarHelper.GetBestAvatar(u, 64),
                    OverlapMargin = i == 0 ? new Thickness(0) : new Thickness(-6, 0, 0, 0)
                });
            }

            if (chip.Users.Count > 0)
                Reactions.Add(chip);
        }
        NotifyReactionLayout();
    }

    /// <summary>
    /// Announces everything that depends on the reaction count after the collection has been
    /// replaced.
    /// </summary>
    private void NotifyReactionLayout()
    {
        OnPropertyChanged(nameof(ReactionsVisibility));
        OnPropertyChanged(nameof(BubbleOuterMargin));
        OnPropertyChanged(nameof(InlineMetaTime));
        OnPropertyChanged(nameof(InlineMetaStatus));
        OnPropertyChanged(nameof(LotTimeVisibility));
    }

    /// <summary>
    /// Picks the first non-empty value in this order: body text, media caption, link URL, raw body,
    /// file name, lot title. A deleted row returns its placeholder text. CreatePendingOutgoing uses
    /// this for reply previews.
    /// </summary>
    public string GetCopyableText()
    {
        if (!string.IsNullOrEmpty(BodyText)) return BodyText;
        if (!string.IsNullOrEmpty(MediaCaption)) return MediaCaption;
        // MediaCaption was already found empty above, so a link row returns just its URL.
        if (IsLinkPreview && !string.IsNullOrEmpty(LinkUrl))
            return string.IsNullOrEmpty(MediaCaption) ? LinkUrl : LinkUrl + "\n" + MediaCaption;
        if (!string.IsNullOrEmpty(RawBody)) return RawBody;
        if (!string.IsNullOrEmpty(FileName)) return FileName;
        if (IsLot && !string.IsNullOrEmpty(LotTitle)) return LotTitle!;
        return "";
    }

    /// <summary>
    /// Joins lines with spaces, collapses runs of spaces and trims. Longer text is cut to max - 1
    /// characters plus an ellipsis. Example: 60 characters with the default 48 gives 47 characters
    /// and "…". max must be at least 1 for the slice.
    /// </summary>
    public static string TruncatePreview(string? text, int max = 48)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var one = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Repeats until no double space is left, since one Replace pass turns four spaces into
        // two.
        while (one.Contains("  ", StringComparison.Ordinal))
            one = one.Replace("  ", " ", StringComparison.Ordinal);
        if (one.Length <= max) return one;
        return one[..(max - 1)] + "…";
    }

    /// <summary>
    /// Returns a new row for the given lot and leaves this one unchanged. Id, ClientKey and
    /// LocalSeq carry over, and empty lot fields fall back to this row's values. Of the link state
    /// only LinkUrl and LinkHost are copied; the rest starts at defaults.
    /// </summary>
    public MessageVm WithLot(MarketLotInfo lot)
    {
        // The display price uses the new price when present, otherwise the stored LotPrice, so the
        // display and LotPrice stay consistent.
        var priceSource = string.IsNullOrEmpty(lot.Price) ? LotPrice ?? "" : lot.Price;
        var priceDisplay = FormatLotPrice(priceSource);
        var vm = new MessageVm
        {
            Id = Id,
            ClientKey = ClientKey,
            LocalSeq = LocalSeq,
            RawBody = RawBody,
            Sender = Sender,
            IsMine = IsMine,
            IsSystem = IsSystem,
            IsLot = true,
            CreatedAt = CreatedAt,
            BodyText = "",
            AnimatedEmojis = AnimatedEmojis,
            TimeText = TimeText,
            FileRel = FileRel,
            FileName = FileName,
            MediaCaption = MediaCaption,
            LinkUrl = LinkUrl,
            LinkHost = LinkHost,
            CardBrush = CardBrush,
            CardCursor = System.Windows.Input.Cursors.Hand,
            BubbleAlign = BubbleAlign,
            AvatarImage = AvatarImage,
            AvatarLetter = AvatarLetter,
            AvatarBrush = AvatarBrush,
            DownloadVisibility = DownloadVisibility,
            DeliveryStatus = DeliveryStatus,
            LotId = lot.Id,
            LotTitle = string.IsNullOrEmpty(lot.Title) ? LotTitle : lot.Title,
            LotDescription = string.IsNullOrEmpty(lot.Description) ? LotDescription : lot.Description,
            LotPrice = string.IsNullOrEmpty(lot.Price) ? LotPrice : lot.Price,
            LotPriceDisplay = priceDisplay,
            LotAudience = LotAudience,
            LotSeller = string.IsNullOrEmpty(lot.Seller) ? LotSeller : lot.Seller,
            LotStatus = string.IsNullOrEmpty(lot.Status) ? LotStatus : lot.Status,
            ReplyToId = ReplyToId,
            ReplyToSender = ReplyToSender,
            ReplyToPreview = ReplyToPreview,
            ReplyAccentBrush = ReplyAccentBrush
        };
        // These backing fields are copied directly, so no change events are raised on a row that
        // nobody has bound to yet.
        vm._showAvatar = _showAvatar;
        vm._showAvatarSpacer = _showAvatarSpacer;
        vm._bubbleCorners = _bubbleCorners;
        vm._rowMargin = _rowMargin;
        vm._avatarImage = _avatarImage;
        vm._mediaPreview = _mediaPreview;
        vm._hasRating = _hasRating;
        vm._ratingDisplay = _ratingDisplay;
        // TimeText was copied through its setter without the Edited prefix, so the prefix is
        // rebuilt here for edited rows.
        if (IsEdited)
        {
            vm.IsEdited = true;
            vm.RefreshMetaTime();
        }
        // Chips are cloned so their Owner points at the new row. The user entries themselves are
        // shared with the old chips.
        foreach (var chip in Reactions)
        {
            var clone = new ReactionChipVm
            {
                Owner = vm,
                Emoji = chip.Emoji,
                Mine = chip.Mine,
                ChipBrush = chip.ChipBrush
            };
            foreach (var user in chip.Users)
                clone.Users.Add(user);
            vm.Reactions.Add(clone);
        }
        return vm;
    }

    /// <summary>
    /// Finds a link in a message body. If the first line is an http or https URL, the remaining
    /// lines become the caption. Otherwise the first word that looks like a URL wins and the rest
    /// of the text becomes the caption. Blank bodies return false with both outputs empty.
    /// </summary>
    private static bool TryParseLinkBody(string body, out string url, out string caption)
    {
        url = "";
        caption = "";
        if (string.IsNullOrWhiteSpace(body)) return false;
        var text = body.Trim();
        var split = text.IndexOfAny(['\r', '\n']);
        var firstLine = split < 0 ? text : text[..split].Trim();
        var rest = split < 0 ? "" : text[(split + 1)..].Trim();
        if (IsHttpUrl(firstLine))
        {
            url = firstLine;
            caption = rest;
            return true;
        }
        // URL может стоять в середине строки:
        // берём первое слово, похожее на ссылку, остальное — как подпись.
        foreach (var token in text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = token.Trim().TrimEnd('.', ',', ';', ')', ']');
            if (IsHttpUrl(candidate))
            {
                url = candidate;
                // The original token, including its punctuation, is removed from the text, and
                // every occurrence of it is removed. Only the ends of the result are trimmed, not
                // inner spaces.
                caption = text.Replace(token, "", StringComparison.Ordinal).Trim();
                return true;
            }
        }
        return false;
    }

    private static bool IsHttpUrl(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Invite URLs are checked first. The host is lowercased, and when it is empty it is taken from
    /// the URL. Matching uses substrings and a youtu.be check, so subdomains match too. The keys
    /// returned here are what IsPlayableLinkProvider compares against exactly.
    /// </summary>
    internal static string GuessLinkProvider(string? host, string url)
    {
        if (TryParseGroupInviteUrl(url, out _)) return "garviria-group";
        var h = (host ?? "").ToLowerInvariant();
        if (string.IsNullOrEmpty(h) && Uri.TryCreate(url, UriKind.Absolute, out var u))
            h = (u.Host ?? "").ToLowerInvariant();
        if (h.Contains("youtube") || h == "youtu.be" || h.EndsWith(".youtu.be")) return "youtube";
        if (h.Contains("tiktok")) return "tiktok";
        if (h.Contains("instagram") || h.Contains("instagr.am")) return "instagram";
        return "other";
    }

    /// <summary>Только YT/TT/Instagram: по кнопке «Play» в чате можно открыть без браузера.</summary>
    internal static bool IsPlayableLinkProvider(string provider)
        => provider is "youtube" or "tiktok" or "instagram";

    /// <summary>
    /// Распознаёт ссылку-приглашение в группу: путь <c>/g/{CODE}</c> на сайте сервиса.
    /// </summary>
    internal static bool TryParseGroupInviteUrl(string? url, out string code)
    {
        code = "";
        if (string.IsNullOrWhiteSpace(url)) return false;
        // The URL is trimmed before parsing and must be an absolute http or https URI.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        var host = (uri.Host ?? "").ToLowerInvariant();
        // Only the service's own two host names, with and without www, are accepted.
        if (host != "garviria.ru" && host != "www.garviria.ru") return false;
        // Empty segments are dropped, so "/g//abcd/" still gives the segments "g" and "abcd".
        // Anything after the code is ignored.
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2) return false;
        if (!segments[0].Equals("g", StringComparison.OrdinalIgnoreCase)) return false;
        // The code is unescaped and uppercased. Example: "/g/ab%20cd" gives "AB CD", which passes
        // the length check. "/g/abc" is too short.
        var raw = Uri.UnescapeDataString(segments[1]).Trim().ToUpperInvariant();
        // Короткие/зарезервированные таргеты (/g/global) не инвайты.
        if (raw.Length < 4 || raw == "GLOBAL") return false;
        code = raw;
        return true;
    }

    /// <summary>
    /// The inverse of TryParseGroupInviteUrl: the code is trimmed, uppercased and escaped, and
    /// parsing the result gives the same uppercase code back. A null code gives an empty code
    /// segment.
    /// </summary>
    internal static string BuildGroupInviteUrl(string inviteCode)
        => "https://garviria.ru/g/" + Uri.EscapeDataString((inviteCode ?? "").Trim().ToUpperInvariant());

    /// <summary>Применяет к сообщению-приглашению данные найденной группы.</summary>
    public void ApplyGroupInvite(ChatListItemVm item, bool isMember)
    {
        // Marks the row as an invite even if its URL did not parse as one. Non-link rows, deleted
        // rows and a null item are ignored.
        if (!IsLinkPreview || IsDeleted || item == null) return;
        IsGroupInvite = true;
        GroupInviteItem = item;
        GroupInviteIsMember = isMember;
        // The code and title are overwritten only when the group supplies non-empty values;
        // otherwise the parsed ones stay.
        if (!string.IsNullOrEmpty(item.InviteCode))
            GroupInviteCode = item.InviteCode;
        LinkProvider = "garviria-group";
        LinkCanPlay = false;
        if (!string.IsNullOrEmpty(item.Title))
            LinkTitle = item.Title;
        OnPropertyChanged(nameof(IsGroupInvite));
        OnPropertyChanged(nameof(GroupInviteItem));
        OnPropertyChanged(nameof(GroupInviteIsMember));
        OnPropertyChanged(nameof(GroupInviteCode));
        OnPropertyChanged(nameof(GroupInviteCardVisibility));
        OnPropertyChanged(nameof(LinkMetaChromeVisibility));
        OnPropertyChanged(nameof(LinkPosterVisibility));
        OnPropertyChanged(nameof(LinkEmbedVisibility));
        OnPropertyChanged(nameof(LinkPlayVisibility));
        OnPropertyChanged(nameof(LinkPlayButtonFallbackVisibility));
        OnPropertyChanged(nameof(LinkCardWidth));
        OnPropertyChanged(nameof(LinkCardPadding));
        OnPropertyChanged(nameof(BubbleMaxWidth));
        OnPropertyChanged(nameof(LinkProvider));
        OnPropertyChanged(nameof(LinkTitle));
        OnPropertyChanged(nameof(LinkTitleVisibility));
        OnPropertyChanged(nameof(LinkCanPlay));
    }

    private static string FormatLotPrice(string? price)
    {
        // Removes ruble marks, trims and turns a decimal comma into a point before parsing.
        // Example: "249,50 ₽" becomes "249.50", which parses as 249.5 and rounds away from zero to
        // "250р".
        var raw = (price ?? "").Replace("р", "", StringComparison.OrdinalIgnoreCase)
            .Replace("₽", "", StringComparison.OrdinalIgnoreCase)
            .Trim()
            .Replace(',', '.');
        // Invariant parsing is tried first and the current culture second. A whole number is shown
        // with the short ruble suffix.
        if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
        {
            var rounded = (long)Math.Round(value, MidpointRounding.AwayFromZero);
            return $"{rounded}р";
        }
        // Text that does not parse as a number is shown trimmed and unchanged; null or blank gives
        // an empty string.
        if (!string.IsNullOrWhiteSpace(price)) return price.Trim();
        return "";
    }

    /// <summary>
    /// Global or missing channels are for everyone. For a "dm:" channel the other side of the
    /// conversation is named.
    /// </summary>
    private static string AudienceForChannel(string? channel, string? me)
    {
        if (string.IsNullOrEmpty(channel)
            || channel.Equals("global", StringComparison.OrdinalIgnoreCase))
            return Loc.Get("StrMarketForEveryone");

        if (channel.StartsWith("dm:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = channel.Split(':');
            // Example: "dm:x:y" with me "y" gives "x". With a login matching neither side it gives
            // "x / y". A dm channel with fewer than three parts falls through to the everyone
            // label.
            if (parts.Length >= 3)
            {
                var left = parts[1];
                var right = parts[2];
                if (!string.IsNullOrEmpty(me))
                {
                    if (string.Equals(left, me, StringComparison.OrdinalIgnoreCase)) return right;
                    if (string.Equals(right, me, StringComparison.OrdinalIgnoreCase)) return left;
                }
                return left + " / " + right;
            }
        }

        return Loc.Get("StrMarketForEveryone");
    }

    /// <summary>Parses server <c>created_at</c> to local time (join / timeline ordering).</summary>
    public static DateTime? ParseTimestamp(string? createdAt) => ParseCreated(createdAt);

    private static DateTime? ParseCreated(string? createdAt)
    {
        // Parsed with the invariant culture and kept in round-trip kind. The result is converted
        // to local time, and an unspecified kind is treated as UTC by ToLocalTime. Empty or
        // unparseable input gives null.
        if (!string.IsNullOrEmpty(createdAt)
            && DateTime.TryParse(createdAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var dt))
            return dt.ToLocalTime();
        return null;
    }

    /// <summary>
    /// A 24-hour time such as "21:05". Null gives an empty string, which leaves TimeText unchanged
    /// on a new row.
    /// </summary>
    private static string FormatTime(DateTime? created)
        => created is null ? "" : created.Value.ToString("HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// CallerMemberName fills in the property name, so setters call this without an argument. The
    /// event is raised synchronously on the calling thread.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
