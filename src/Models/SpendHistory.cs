namespace GarviRia.Operator.Models;

/// <summary>The operator's spending over a period, one point per bar of the chart (GET api/account/spend).</summary>
public sealed class SpendHistory
{
    /// <summary>"day" (hourly points), "week" or "month" (daily points).</summary>
    public string Period { get; set; } = "day";
    /// <summary>Oldest first.</summary>
    public IReadOnlyList<SpendPoint> Points { get; set; } = [];
}

public sealed class SpendPoint
{
    /// <summary>The bar's caption, e.g. "14:00" or "03.12".</summary>
    public string Label { get; set; } = "";
    public double Amount { get; set; }
}
