using System.Text.Json;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Sending;

namespace Zenveza.Sms.Core.Data;

/// <summary>Scheduled campaigns in the app database: when they run, their frozen payload and their status.</summary>
public sealed class ScheduleStore(AppDatabase db)
{
    private const string SelectList = "SELECT id, name, run_at, created_at, template, source, recipients, status, status_note, campaign_id\nFROM schedules ";

    /// <summary>Stores a Scheduled row with the contacts, mappings and options frozen as JSON and returns its id.</summary>
    public long Add(string name, DateTimeOffset runAt, string template, string? source,
        IReadOnlyList<Contact> contacts, IReadOnlyList<ColumnMapping> mappings, CampaignOptions options)
    {
        var payload = new SchedulePayload
        {
            Contacts = contacts.Select(c => new ScheduledContact(c.Phone, new Dictionary<string, string>(c.Fields))).ToList(),
            Mappings = mappings.ToList(),
            Options = options,
        };

        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO schedules (name, run_at, created_at, template, source, recipients, payload, status)
            VALUES ($name, $runAt, $created, $template, $source, $recipients, $payload, $status);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$runAt", AppDatabase.ToDb(runAt));
        cmd.Parameters.AddWithValue("$created", AppDatabase.ToDb(DateTimeOffset.Now));
        cmd.Parameters.AddWithValue("$template", template);
        cmd.Parameters.AddWithValue("$source", (object?)source ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$recipients", contacts.Count);
        cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(payload));
        cmd.Parameters.AddWithValue("$status", nameof(ScheduleStatus.Scheduled));
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Schedules in run-time order; without <paramref name="includeFinished"/> only Scheduled and Running ones.</summary>
    public IReadOnlyList<ScheduleRecord> List(bool includeFinished) => includeFinished
        ? Query(string.Empty)
        : Query("WHERE status IN ($scheduled, $running)",
            ("$scheduled", nameof(ScheduleStatus.Scheduled)), ("$running", nameof(ScheduleStatus.Running)));

    /// <summary>Scheduled rows whose run time is at or before <paramref name="now"/>, in run order.</summary>
    public IReadOnlyList<ScheduleRecord> Due(DateTimeOffset now) =>
        Query("WHERE status = $status AND run_at <= $now",
            ("$status", nameof(ScheduleStatus.Scheduled)), ("$now", AppDatabase.ToDb(now)));

    /// <summary>The earliest run time of a Scheduled row, or null when none is waiting.</summary>
    public DateTimeOffset? NextRunAt()
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT MIN(run_at) FROM schedules WHERE status = $status";
        cmd.Parameters.AddWithValue("$status", nameof(ScheduleStatus.Scheduled));
        return AppDatabase.FromDbNullable(cmd.ExecuteScalar());
    }

    /// <summary>The frozen payload of a schedule, or null when the row no longer exists.</summary>
    public SchedulePayload? GetPayload(long id)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT payload FROM schedules WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<SchedulePayload>(json) : null;
    }

    public void SetStatus(long id, ScheduleStatus status, string? note)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE schedules SET status = $status, status_note = $note WHERE id = $id";
        cmd.Parameters.AddWithValue("$status", status.ToString());
        cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Records how a run ended, with the campaign it produced.</summary>
    public void Complete(long id, ScheduleStatus status, string? note, long? campaignId)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE schedules SET status = $status, status_note = $note, campaign_id = $campaign WHERE id = $id";
        cmd.Parameters.AddWithValue("$status", status.ToString());
        cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$campaign", (object?)campaignId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Puts a schedule back to Scheduled at a new time and clears its note.</summary>
    public void Reschedule(long id, DateTimeOffset runAt)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE schedules SET run_at = $runAt, status = $status, status_note = NULL WHERE id = $id";
        cmd.Parameters.AddWithValue("$runAt", AppDatabase.ToDb(runAt));
        cmd.Parameters.AddWithValue("$status", nameof(ScheduleStatus.Scheduled));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM schedules WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// For program start: Scheduled rows whose time passed before <paramref name="before"/> become
    /// Missed, and rows a crash left Running become Failed. Returns how many rows changed.
    /// </summary>
    public int MarkMissed(DateTimeOffset before)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE schedules SET status = $missed, status_note = $missedNote WHERE status = $scheduled AND run_at < $before;
            UPDATE schedules SET status = $failed, status_note = $failedNote WHERE status = $running;
            """;
        cmd.Parameters.AddWithValue("$missed", nameof(ScheduleStatus.Missed));
        cmd.Parameters.AddWithValue("$missedNote", "Товлосон цагт програм ажиллаагүй");
        cmd.Parameters.AddWithValue("$scheduled", nameof(ScheduleStatus.Scheduled));
        cmd.Parameters.AddWithValue("$before", AppDatabase.ToDb(before));
        cmd.Parameters.AddWithValue("$failed", nameof(ScheduleStatus.Failed));
        cmd.Parameters.AddWithValue("$failedNote", "Програм хаагдсан үед тасалдсан");
        cmd.Parameters.AddWithValue("$running", nameof(ScheduleStatus.Running));
        // ExecuteNonQuery sums the rows changed by both statements.
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The where argument is put directly into the SQL, so it must be a fixed fragment whose values
    /// all come in as parameters.
    /// </summary>
    private List<ScheduleRecord> Query(string where, params (string Name, object Value)[] parameters)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = SelectList + where + " ORDER BY run_at, id";
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);

        var list = new List<ScheduleRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ScheduleRecord(
                r.GetInt64(0),
                r.GetString(1),
                AppDatabase.FromDb(r.GetString(2)),
                AppDatabase.FromDb(r.GetString(3)),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.GetInt32(6),
                Enum.Parse<ScheduleStatus>(r.GetString(7)),
                r.IsDBNull(8) ? null : r.GetString(8),
                r.IsDBNull(9) ? null : r.GetInt64(9)));
        }
        return list;
    }
}
