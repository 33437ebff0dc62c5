using System.Text.Json;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Sending;
using Microsoft.Extensions.Logging;

namespace Zenveza.Sms.Core.Data;

/// <summary>What a scheduled run carries beyond display/identity: the same payload a live run takes,
/// frozen at schedule time so a later edit to the source data can't change an already-confirmed run.</summary>
public sealed class SchedulePayload
{
    /// <summary>
    /// The collections default to empty rather than null, so a deserialized payload that leaves out
    /// a property still gives an empty list.
    /// </summary>
    public List<ScheduledContact> Contacts { get; set; } = new();
    public List<ColumnMapping> Mappings { get; set; } = new();
    public CampaignOptions Options { get; set; } = new();
}

public sealed record ScheduledContact(string Phone, Dictionary<string, string> Fields)
{
    /// <summary>
    /// The field lookup is copied and made case-insensitive, so changing the contact does not alter
    /// the frozen payload. If Fields holds keys that differ only in case, this copy throws.
    /// </summary>
    public Contact ToContact() => new(Phone, new Dictionary<string, string>(Fields, StringComparer.OrdinalIgnoreCase));
}

public sealed record ScheduleRecord(
    long Id, string Name, DateTimeOffset RunAt, DateTimeOffset CreatedAt,
    string Template, string? Source, int Recipients,
    ScheduleStatus Status, string? StatusNote, long? CampaignId);
