namespace GarviRia.StandIn;

public sealed class ChatMessage
{
    public long Id { get; init; }
    public string Channel { get; init; } = "global";
    public string Sender { get; init; } = "";
    public string? Body { get; set; }
    public string Kind { get; init; } = "text";
    public string CreatedAt { get; init; } = "";
    public string? EditedAt { get; set; }
    public string? FileRel { get; set; }
    public string? FileName { get; set; }
    public bool Deleted { get; set; }
    public long? ReplyToId { get; init; }
    public long? LotId { get; init; }
    /// <summary>Emoji → logins, in the order the emoji first appeared.</summary>
    public List<(string Emoji, List<string> Users)> Reactions { get; } = [];
}

public sealed class Group
{
    public long Id { get; init; }
    public string Title { get; set; } = "";
    public string? TitleColor { get; set; }
    public string? Description { get; set; }
    /// <summary>"open", "invite" or "password".</summary>
    public string Access { get; set; } = "open";
    public string InviteCode { get; init; } = "";
    public string? Password { get; set; }
    public string? IconRel { get; set; }
    public string? IconBorderColor { get; set; }
    public string? PreviewColor { get; set; }
    public string? BgRel { get; set; }
    public string? CreatorLogin { get; init; }
    public HashSet<string> Members { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool IsGlobal => Id == 0;
    public string Channel => IsGlobal ? "global" : $"group:{Id}";
}

public sealed class Lot
{
    public long Id { get; init; }
    public long MessageId { get; set; }
    public string Channel { get; init; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public long Price { get; set; }
    public string Seller { get; init; } = "";
    public string? Buyer { get; set; }
    public string ScriptName { get; init; } = "";
    public byte[] Script { get; init; } = [];
    public bool Reviewed { get; set; }
    public string Status => Buyer == null ? "open" : "sold";
}

public sealed record Review(string Seller, string Buyer, long LotId, string LotTitle, int Rating, string Text, string CreatedAt);
public sealed record Trade(long LotId, string Title, string Seller, string Buyer, long Gross, string CreatedAt);
public sealed record StoredFile(byte[] Data, string ContentType);

/// <summary>The market's state: messages, groups, lots, trades, reviews and uploaded files (purchases use the cabinet's Balances).</summary>
public sealed partial class State
{
    public List<ChatMessage> Messages { get; } = [];
    private long _lastMessageId;
    public long NextMessageId() => ++_lastMessageId;

    /// <summary>Id 0 is the global chat; everyone belongs to it.</summary>
    public Dictionary<long, Group> Groups { get; } = new()
    {
        [0] = new Group { Id = 0, Title = "Global", TitleColor = "#E8EEF7", InviteCode = "GLOBAL", CreatorLogin = "chatadmin" },
    };
    private long _lastGroupId;
    public long NextGroupId() => ++_lastGroupId;

    public Dictionary<long, Lot> Lots { get; } = [];
    private long _lastLotId;
    public long NextLotId() => ++_lastLotId;

    public List<Trade> Trades { get; } = [];
    public List<Review> Reviews { get; } = [];
    /// <summary>Uploaded attachments and group media by relative path.</summary>
    public Dictionary<string, StoredFile> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    public PushHub Push { get; } = new();

    /// <summary>Who may read and write the channel: null for everyone (global), else the logins.</summary>
    public IReadOnlyCollection<string>? Audience(string channel)
    {
        if (channel == "global") return null;
        if (channel.StartsWith("dm:", StringComparison.Ordinal))
        {
            var parts = channel.Split(':');
            return parts.Length == 3 ? [parts[1], parts[2]] : [];
        }
        if (channel.StartsWith("group:", StringComparison.Ordinal) && long.TryParse(channel.AsSpan(6), out var gid)
            && gid > 0 && Groups.TryGetValue(gid, out var g))
            return g.Members.ToList();
        return [];
    }

    public bool CanAccess(string login, string channel)
    {
        var audience = Audience(channel);
        return audience == null || audience.Contains(login, StringComparer.OrdinalIgnoreCase);
    }

    public MarketRating RatingOf(string seller)
    {
        var mine = Reviews.Where(r => string.Equals(r.Seller, seller, StringComparison.OrdinalIgnoreCase)).ToList();
        return new MarketRating(mine.Count == 0 ? null : Math.Round(mine.Average(r => r.Rating), 2), mine.Count);
    }
}

public sealed record MarketRating(double? Avg, int Count);
