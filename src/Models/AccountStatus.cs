namespace GarviRia.Operator.Models;

/// <summary>The operator's billing state as the server reports it (GET api/account/status).</summary>
public sealed class AccountStatus
{
    public bool IsAdmin { get; set; }
    public double Balance { get; set; }
    /// <summary>Price of one online PC per hour.</summary>
    public double HourlyRate { get; set; }
    /// <summary>The server's estimate of the time the balance lasts; null when it gives none.</summary>
    public int? EstimatedSecondsLeft { get; set; }
}
