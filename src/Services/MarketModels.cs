namespace GarviRia.Operator.Services;

// What the market server sends and takes (JSON in snake_case, see ServerJson).

public sealed class MarketMessageInfo
{
    /// <summary>
    /// The view deduplicates only ids above zero.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// The view compares channel names without regard to case; group channels start with "group:".
    /// </summary>
    public string Channel { get; set; } = "global";
    public string? Sender { get; set; }
    public string? Body { get; set; }
    /// <summary>"text", "file", "lot" or "system".</summary>
    public string? Kind { get; set; }
    public string? CreatedAt { get; set; }
    public string? EditedAt { get; set; }
    public string? FileRel { get; set; }
    public string? FileName { get; set; }
    public bool Deleted { get; set; }
    public bool MediaExpired { get; set; }
    /// <summary>
    /// Null or zero or below means the message is not a reply.
    /// </summary>
    public long? ReplyToId { get; set; }
    /// <summary>
    /// It may be absent; the view then looks up the parent message itself.
    /// </summary>
    public MarketReplyInfo? ReplyTo { get; set; }
    public MarketLotInfo? Lot { get; set; }
    public IReadOnlyList<MarketReactionInfo>? Reactions { get; set; }
}

/// <summary>The quoted message of a reply.</summary>
public sealed class MarketReplyInfo
{
    public long Id { get; set; }
    public string? Sender { get; set; }
    public string? Body { get; set; }
}

public sealed class MarketReactionInfo
{
    public string Emoji { get; set; } = "";
    public IReadOnlyList<string> Users { get; set; } = [];
}

public sealed class MarketLotInfo
{
    public long Id { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Money values such as Price and Gross are kept as the strings the server sends; nothing here
    /// does arithmetic on them.
    /// </summary>
    public string? Price { get; set; }
    public string? Seller { get; set; }
    public string? Buyer { get; set; }
    /// <summary>"open" or "sold".</summary>
    public string? Status { get; set; }
}

public sealed class MarketLotDetail
{
    /// <summary>
    /// Starts as an empty lot, so Lot is not null unless the JSON sets it to null.
    /// </summary>
    public MarketLotInfo Lot { get; set; } = new();
    public bool CanReview { get; set; }
}

/// <summary>The outcome of a purchase; StatusCode 402 means the buyer's balance is too low.</summary>
public sealed class MarketBuyResult
{
    public bool Ok { get; set; }
    public int StatusCode { get; set; }
    public string? Error { get; set; }
    /// <summary>What the buyer paid, the market's fee included.</summary>
    public string? Gross { get; set; }
}

public sealed class MarketTradeInfo
{
    public long LotId { get; set; }
    public string? Title { get; set; }
    public string? Seller { get; set; }
    public string? Buyer { get; set; }
    public string? Gross { get; set; }
    public string? CreatedAt { get; set; }
}

public sealed class MarketGroupInfo
{
    public long Id { get; set; }
    /// <summary>"group:&lt;id&gt;", or "global" for the global chat.</summary>
    public string Channel { get; set; } = "";
    public string? ChannelKey { get; set; }
    public string Title { get; set; } = "";
    public string? TitleColor { get; set; }
    public string? Description { get; set; }
    /// <summary>"open", "invite" or "password".</summary>
    public string? Access { get; set; }
    public string? InviteCode { get; set; }
    public bool HasPassword { get; set; }
    public string? IconRel { get; set; }
    public string? IconBorderColor { get; set; }
    public string? PreviewColor { get; set; }
    public string? BgRel { get; set; }
    public string? CreatorLogin { get; set; }
    public bool CanEdit { get; set; }
    public bool IsGlobal { get; set; }
}

public sealed class MarketPresenceUser
{
    public string Login { get; set; } = "";
    /// <summary>"online", "afk" or anything else for offline.</summary>
    public string? Status { get; set; }
}

public sealed class MarketRatingInfo
{
    public double? Avg { get; set; }
    public int Count { get; set; }
}

public sealed class MarketReviewInfo
{
    public string? Buyer { get; set; }
    public string? LotTitle { get; set; }
    public string? Text { get; set; }
    public int Rating { get; set; }
    public string? CreatedAt { get; set; }
}

public sealed class MarketLinkPreviewInfo
{
    public string Provider { get; set; } = "";
    public string? Title { get; set; }
    public string? Author { get; set; }
    public int? DurationSec { get; set; }
    public bool CanPlay { get; set; }
    public string? ThumbnailUrl { get; set; }
}

public sealed class MarketStorageReport
{
    public long TotalBytes { get; set; }
    public MarketStorageBucket Media { get; set; } = new();
    public MarketStorageBucket Previews { get; set; } = new();
    public MarketStorageBucket Cache { get; set; } = new();
    public MarketStorageBucket AttachmentsLegacy { get; set; } = new();
}

public sealed class MarketStorageBucket
{
    public long Bytes { get; set; }
    public int Files { get; set; }
}

/// <summary>The push channel's state, raised by MarketService.StatusChanged.</summary>
public enum MarketConnectionState
{
    Disconnected,
    Connecting,
    Connected,
}

public sealed class CloudScriptsListResult
{
    public IReadOnlyList<CloudScriptEntry> Entries { get; set; } = [];
}

public sealed class CloudScriptEntry
{
    public string Name { get; set; } = "";
    /// <summary>"dir", or the file's type ("gfl", ...).</summary>
    public string Type { get; set; } = "";
    public long Size { get; set; }
}
