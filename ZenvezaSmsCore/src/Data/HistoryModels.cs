namespace Zenveza.Sms.Core.Data;

/// <summary>One SMS dispatch: the gateway, template and recipients, its counts and outcome,
/// and whether it is still running.</summary>
public sealed record CampaignRecord(
    long Id,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Gateway,
    string Template,
    string Source,
    int Recipients,
    int SmsCount,
    int Sent,
    int Failed,
    string Outcome,
    string Note,
    // Nullable because most campaigns aren't scheduled.
    long? ScheduleId)
{
    /// <summary>
    /// A campaign counts as running exactly until FinishedAt is set.
    /// </summary>
    public bool IsRunning => FinishedAt is null;
    /// <summary>
    /// Null while the campaign is running; otherwise finish minus start, e.g. started 10:00:00,
    /// finished 10:02:30 gives 2 minutes 30 seconds.
    /// </summary>
    public TimeSpan? Duration => FinishedAt is { } finished ? finished - StartedAt : null;
}

/// <summary>A single SMS part within a campaign.</summary>
public sealed record MessageRecord(
    long Id,
    long CampaignId,
    string Phone,
    string Text,
    int Part,
    int PartCount,
    bool IsMonitor,
    bool Success,
    string Error,
    string Info,
    DateTimeOffset SentAt);

/// <summary>
/// SentToday is counted separately from SmsSent, which covers all campaigns.
/// </summary>
public sealed record HistoryStats(int Campaigns, int SmsSent, int SmsFailed, int SentToday);
