namespace GarviRia.Operator.UI;

/// <summary>A review in the seller's reviews overlay; the stars are the rating as ★ characters.</summary>
internal sealed class ReviewListItemVm
{
    public string? Buyer { get; init; }
    public string LotTitle { get; init; } = "";
    public string Text { get; init; } = "";
    public string FilledStars { get; init; } = "";
    public string EmptyStars { get; init; } = "";
    public string DateText { get; init; } = "";
}
