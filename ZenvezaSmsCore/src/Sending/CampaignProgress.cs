/*
 * Holds one snapshot of how far a campaign send has got.
 */
namespace Zenveza.Sms.Core.Sending;

/// <summary>Илгээлтийн явц.</summary>
public sealed record CampaignProgress(
    int Processed,
    int Total,
    int Sent,
    int Failed,
    string? CurrentPhone,
    TimeSpan Elapsed,
    TimeSpan? Remaining,
    string? GatewayInfo)
{
    /// <summary>
    /// Returns 0 when Total is 0; otherwise 3 processed of 8 gives 37.5.
    /// </summary>
    public double Percent => Total == 0 ? 0 : Processed * 100.0 / Total;
}
