using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;

namespace Zenveza.Sms.Core.Sending;

/// <summary>Кампанит ажлын эцсийн үр дүн.</summary>
public sealed record CampaignResult(
    CampaignOutcome Outcome,
    int Sent,
    int Failed,
    int NotAttempted,
    TimeSpan Elapsed,
    string? Message);
