using System.Globalization;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>A row of the trades log: what was sold, for how much, between whom and when.</summary>
internal sealed class TradeLogVm
{
    public long LotId { get; set; }
    public string Title { get; init; } = "";
    /// <summary>The price paid, the market's fee included.</summary>
    public string Amount { get; init; } = "";
    /// <summary>"seller → buyer" for server rows, the seller for a local purchase.</summary>
    public string Counterparty { get; init; } = "";
    public string DateText { get; init; } = "";

    public static TradeLogVm From(MarketTradeInfo trade) => new()
    {
        LotId = trade.LotId,
        Title = string.IsNullOrWhiteSpace(trade.Title) ? $"#{trade.LotId}" : trade.Title,
        Amount = trade.Gross ?? "",
        Counterparty = $"{trade.Seller} → {trade.Buyer}",
        DateText = FormatDate(MessageVm.ParseTimestamp(trade.CreatedAt)),
    };

    /// <summary>The row shown at once after this client bought a lot, before the log reloads.</summary>
    public static TradeLogVm Buy(string gross, string title, string counterparty) => new()
    {
        Title = title,
        Amount = gross,
        Counterparty = counterparty,
        DateText = FormatDate(DateTime.Now),
    };

    private static string FormatDate(DateTime? when)
        => when?.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture) ?? "";
}
