using System.Globalization;
using GarviRia.Operator.Services;

namespace GarviRia.Operator.UI;

/// <summary>Sellers' ratings by login (any case), shown as a badge beside their messages.</summary>
internal static class MarketRatings
{
    public static Dictionary<string, MarketRatingInfo> ByLogin { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A sender with at least one rated review gets "★ 4.5"; anyone else loses the badge.</summary>
    public static void Apply(MessageVm vm)
    {
        if (ByLogin.TryGetValue(vm.Sender, out var rating) && rating.Count > 0 && rating.Avg is { } avg)
        {
            vm.RatingDisplay = "★ " + avg.ToString("0.0", CultureInfo.InvariantCulture);
            vm.HasRating = true;
        }
        else
        {
            vm.HasRating = false;
            vm.RatingDisplay = "";
        }
    }
}
