/*
 * Keeps the send history in SQLite through AppDatabase, with one campaign row per dispatch and one
 * message row per delivered part. A run goes in order: StartCampaign returns the campaign id,
 * RecordMessage is called once per message with that id and bumps the campaign's sent or failed
 * counter, and FinishCampaign stamps the end time and outcome. CloseInterrupted closes any
 * campaign row still lacking finished_at. ListCampaigns, GetMessages, GetMessagesForPhone and
 * GetStats read the rows back, while DeleteCampaign and Prune remove message rows before their
 * campaign rows. Every method opens and disposes its own connection.
 */
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Sending;
using Microsoft.Data.Sqlite;

namespace Zenveza.Sms.Core.Data;

/// <summary>
/// The send history: what was sent to whom, when, to which gateway, from which
/// template, with what outcome. Reads/writes the same DB as the schedule store. Campaign rows accumulate
/// sent/failed counts as the dispatch progresses; message rows record each individual delivery.
/// </summary>
public sealed class HistoryStore(AppDatabase db)
{
    /// <summary>Opens a campaign row before dispatch and returns its id (used for subsequent message rows).</summary>
    public long StartCampaign(string gateway, string template, string? source, CampaignPlan plan, long? scheduleId = null)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // The INSERT returns no rows, so ExecuteScalar yields the SELECT's value.
        // last_insert_rowid is per connection, and the same connection is used here, so it gives
        // this row's id. SQLite integers come back as Int64, hence the cast to long.
        cmd.CommandText = """
            INSERT INTO campaigns (started_at, gateway, template, source, recipients, sms_count, schedule_id)
            VALUES ($started, $gateway, $template, $source, $recipients, $sms, $schedule);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$started", AppDatabase.ToDb(DateTimeOffset.Now));
        cmd.Parameters.AddWithValue("$gateway", gateway);
        cmd.Parameters.AddWithValue("$template", template);
        // A null source or schedule id is passed as DBNull so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("$source", (object?)source ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$recipients", plan.Recipients);
        cmd.Parameters.AddWithValue("$sms", plan.SmsCount);
        cmd.Parameters.AddWithValue("$schedule", (object?)scheduleId ?? DBNull.Value);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Records one outgoing message result and updates the parent campaign's sent/failed counters.</summary>
    public void RecordMessage(long campaignId, OutgoingMessage message, SendResult result, DateTimeOffset at)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // Both statements run in one command. $success is bound as 0 or 1, so a success adds 1 to
        // sent and 0 to failed, and a failure does the reverse. For example, 3 successes and 1
        // failure leave sent=3 and failed=1.
        cmd.CommandText = """
            INSERT INTO messages (campaign_id, phone, text, part, part_count, is_monitor, success, error, info, sent_at)
            VALUES ($c, $phone, $text, $part, $parts, $monitor, $success, $error, $info, $at);
            UPDATE campaigns SET sent = sent + $success, failed = failed + (1 - $success) WHERE id = $c;
            """;
        cmd.Parameters.AddWithValue("$c", campaignId);
        cmd.Parameters.AddWithValue("$phone", message.Phone);
        cmd.Parameters.AddWithValue("$text", message.Text);
        cmd.Parameters.AddWithValue("$part", message.Part);
        cmd.Parameters.AddWithValue("$parts", message.PartCount);
        // Booleans are stored as 0 or 1 integers. QueryMessages turns them back into bools by
        // comparing with 1.
        cmd.Parameters.AddWithValue("$monitor", message.IsMonitor ? 1 : 0);
        cmd.Parameters.AddWithValue("$success", result.Success ? 1 : 0);
        cmd.Parameters.AddWithValue("$error", (object?)result.Error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$info", (object?)result.Info ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$at", AppDatabase.ToDb(at));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores the outcome as the enum's name text, the same column CloseInterrupted fills with the
    /// literal 'Interrupted'. ListCampaigns returns that column as a plain string.
    /// </summary>
    public void FinishCampaign(long campaignId, CampaignResult result)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE campaigns SET finished_at = $at, outcome = $outcome, note = $note WHERE id = $id";
        cmd.Parameters.AddWithValue("$at", AppDatabase.ToDb(DateTimeOffset.Now));
        cmd.Parameters.AddWithValue("$outcome", result.Outcome.ToString());
        cmd.Parameters.AddWithValue("$note", (object?)result.Message ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", campaignId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Campaign list with optional filters: recipient phone (partial match over the campaign's
    /// logged messages), started within [from, to). Newest first, page-limited — never walks the whole
    /// archive.
    /// </summary>
    public IReadOnlyList<CampaignRecord> ListCampaigns(
        int take = 200, int skip = 0,
        string? phone = null, DateTimeOffset? from = null, DateTimeOffset? to = null)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();

        // Each filter adds one SQL fragment and binds its own parameter, and the fragments are
        // joined with AND. A phone of " 555 " is trimmed and wrapped as "%555%", which matches any
        // campaign with at least one message whose phone contains 555. The from and to bounds form
        // a half-open range.
        var where = new List<string>();
        if (!string.IsNullOrWhiteSpace(phone))
        {
            where.Add("id IN (SELECT campaign_id FROM messages WHERE phone LIKE $phone)");
            cmd.Parameters.AddWithValue("$phone", "%" + phone.Trim() + "%");
        }
        if (from is DateTimeOffset f)
        {
            where.Add("started_at >= $from");
            cmd.Parameters.AddWithValue("$from", AppDatabase.ToDb(f));
        }
        if (to is DateTimeOffset t)
        {
            where.Add("started_at < $to");
            cmd.Parameters.AddWithValue("$to", AppDatabase.ToDb(t));
        }

        // Results are newest first and paged with LIMIT/OFFSET. For example, take=200 and skip=200
        // return the 201st to 400th campaigns. With no filters, no WHERE clause is emitted at all.
        cmd.CommandText = "SELECT id, started_at, finished_at, gateway, template, source, recipients, sms_count, sent, failed, outcome, note, schedule_id\n"
            + "FROM campaigns "
            + (where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : string.Empty)
            + "\nORDER BY started_at DESC LIMIT $take OFFSET $skip";
        cmd.Parameters.AddWithValue("$take", take);
        cmd.Parameters.AddWithValue("$skip", skip);

        var list = new List<CampaignRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The reader indices follow the SELECT column order, so adding or reordering a column
            // means changing both. Nullable columns are checked with IsDBNull before reading, and
            // finished_at goes through FromDbNullable.
            list.Add(new CampaignRecord(
                r.GetInt64(0),
                AppDatabase.FromDb(r.GetString(1)),
                AppDatabase.FromDbNullable(r.GetValue(2)),
                r.GetString(3),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.GetInt32(6),
                r.GetInt32(7),
                r.GetInt32(8),
                r.GetInt32(9),
                r.IsDBNull(10) ? null : r.GetString(10),
                r.IsDBNull(11) ? null : r.GetString(11),
                r.IsDBNull(12) ? null : r.GetInt64(12)));
        }
        return list;
    }

    public IReadOnlyList<MessageRecord> GetMessages(long campaignId) =>
        QueryMessages("WHERE campaign_id = $v", campaignId);

    public IReadOnlyList<MessageRecord> GetMessagesForPhone(string phone) =>
        QueryMessages("WHERE phone = $v", phone);

    /// <summary>
    /// Both public callers pass a WHERE fragment that uses $v, bound here to their value.
    /// GetMessagesForPhone matches the phone exactly, unlike the LIKE in ListCampaigns. Rows come
    /// back in ascending id order.
    /// </summary>
    private List<MessageRecord> QueryMessages(string where, object value)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, campaign_id, phone, text, part, part_count, is_monitor, success, error, info, sent_at\n"
            + "FROM messages " + where + " ORDER BY id";
        cmd.Parameters.AddWithValue("$v", value);

        var list = new List<MessageRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new MessageRecord(
                r.GetInt64(0),
                r.GetInt64(1),
                r.GetString(2),
                r.GetString(3),
                r.GetInt32(4),
                r.GetInt32(5),
                r.GetInt32(6) == 1,
                r.GetInt32(7) == 1,
                r.IsDBNull(8) ? null : r.GetString(8),
                r.IsDBNull(9) ? null : r.GetString(9),
                AppDatabase.FromDb(r.GetString(10))));
        }
        return list;
    }

    /// <summary>Cumulative counters: real messages only (monitor copies excluded).</summary>
    public HistoryStats GetStats()
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // A SELECT without FROM returns exactly one row holding four scalar subqueries, so the
        // single Read below always has a row. The campaign count includes every campaign, while
        // the three message counts skip monitor copies.
        cmd.CommandText = """
            SELECT (SELECT COUNT(*) FROM campaigns),
                   (SELECT COUNT(*) FROM messages WHERE success = 1 AND is_monitor = 0),
                   (SELECT COUNT(*) FROM messages WHERE success = 0 AND is_monitor = 0),
                   (SELECT COUNT(*) FROM messages WHERE success = 1 AND is_monitor = 0 AND sent_at >= $today)
            """;
        // DateTime.Today is local midnight, so the last count covers successes since local
        // midnight, in the machine's current offset.
        cmd.Parameters.AddWithValue("$today", AppDatabase.ToDb(new DateTimeOffset(DateTime.Today)));
        using var r = cmd.ExecuteReader();
        r.Read();
        return new HistoryStats(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3));
    }

    public void DeleteCampaign(long id)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // Messages are deleted before their campaign. An unknown id deletes nothing and raises no
        // error.
        cmd.CommandText = "DELETE FROM messages WHERE campaign_id = $id; DELETE FROM campaigns WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Retention: drops *finished* campaigns older than the window. Returns rows removed.
    /// An in-flight campaign is never pruned — its log is the only state needed once restart recovery
    /// ran, so removing it would silently erase what's being sent right now.</summary>
    public int Prune(TimeSpan olderThan)
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // Only campaigns that have finished_at and started before the cutoff are removed, together
        // with their messages. changes() reports rows changed by the most recent statement, the
        // campaigns DELETE, so the returned number counts campaigns, not messages.
        cmd.CommandText = "DELETE FROM messages WHERE campaign_id IN "
            + "(SELECT id FROM campaigns WHERE started_at < $cutoff AND finished_at IS NOT NULL);\n"
            + "DELETE FROM campaigns WHERE started_at < $cutoff AND finished_at IS NOT NULL;\n"
            + "SELECT changes();";
        // The cutoff is the current time minus the window. For example, 30 days removes finished
        // campaigns started more than 30 days ago.
        cmd.Parameters.AddWithValue("$cutoff", AppDatabase.ToDb(DateTimeOffset.Now - olderThan));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Closes campaigns a crash left in flight — they never got `FinishedAt`, so a
    /// restarted app can say honestly what happened. Distinguished from an intentional cancel
    /// (`CampaignOutcome.Cancelled`) so they're never conflated or silently retried.</summary>
    public void CloseInterrupted()
    {
        using var c = db.Open();
        using var cmd = c.CreateCommand();
        // Every row with a NULL finished_at is closed, including a campaign some dispatch is still
        // sending at that moment. It therefore has to run before any new StartCampaign. Setting
        // finished_at to started_at gives these rows zero duration and makes them eligible for
        // Prune.
        cmd.CommandText = "UPDATE campaigns SET finished_at = started_at, outcome = 'Interrupted' WHERE finished_at IS NULL";
        cmd.ExecuteNonQuery();
    }
}
