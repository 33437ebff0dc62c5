using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Data;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Messaging;
using Zenveza.Sms.Core.Sending;

namespace Zenveza.Sms.Core.Tests;

public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary directory and database file, so no history rows are shared
    /// between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenveza-history-").FullName;
    private readonly AppDatabase _db;
    private readonly HistoryStore _store;

    public HistoryTests()
    {
        _db = new AppDatabase(Path.Combine(_dir, "data", "zenveza.db"));
        _store = new HistoryStore(_db);
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, and clearing the pools first lets
        // the directory delete succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// A plan with no messages; these tests only read back the recipient count.
    /// </summary>
    private static CampaignPlan EmptyPlan(int recipients = 1) => new([], recipients, 0, 0, 0, []);

    /// <summary>
    /// Starts a campaign and logs one successful message per phone, in the order given.
    /// </summary>
    private long Campaign(string template, params string[] phones)
    {
        var id = _store.StartCampaign("Тест", template, null, EmptyPlan());
        foreach (var phone in phones) Record(id, phone, true);
        return id;
    }

    /// <summary>
    /// A monitor copy is modelled here as a message with no contact; that is what the history marks
    /// as a monitor row.
    /// </summary>
    private void Record(long id, string phone, bool ok, bool monitor = false, DateTimeOffset? at = null) =>
        _store.RecordMessage(id, new OutgoingMessage(phone, "Sain uu", monitor ? null : new Contact(phone)),
            ok ? SendResult.Ok() : SendResult.Fail("алдаа"), at ?? DateTimeOffset.Now);

    private void Finish(long id) =>
        _store.FinishCampaign(id, new CampaignResult(CampaignOutcome.Completed, 1, 0, 0, TimeSpan.Zero, null));

    private static string Templates(IEnumerable<CampaignRecord> list) => string.Join(' ', list.Select(c => c.Template));

    [Fact]
    public async Task A_run_is_logged_per_message_and_read_back_after_reopening_the_database()
    {
        var contacts = new[] { new Contact("99112233"), new Contact("88112233") };
        var options = new CampaignOptions { DelayBetweenMessages = TimeSpan.Zero, MonitorNumber = "95001122", Checkpoints = MonitorCheckpoints.Finish };
        var plan = CampaignPlanner.Build(contacts, new MessageTemplate("Сайн уу"), options);
        var gateway = new SimulationGateway();

        var id = _store.StartCampaign(gateway.DisplayName, "Сайн уу", "list.xlsx", plan);
        var result = await new CampaignRunner().RunAsync(plan, gateway, options,
            onMessageCompleted: (message, sendResult) => _store.RecordMessage(id, message, sendResult, DateTimeOffset.Now));
        _store.FinishCampaign(id, result);
        // A second store on the same path can only see what was written to the file, not what the
        // first store holds.
        var reopened = new HistoryStore(new AppDatabase(_db.Path));

        var campaign = Assert.Single(reopened.ListCampaigns());
        // Two contacts plus one monitor copy at the finish checkpoint give 3 SMS, all sent,
        // against 2 recipients.
        Assert.Equal((id, "Туршилтын горим", "list.xlsx", 2, 3, 3, 0), (campaign.Id, campaign.Gateway, campaign.Source, campaign.Recipients, campaign.SmsCount, campaign.Sent, campaign.Failed));
        Assert.Equal("Completed", campaign.Outcome);
        Assert.False(campaign.IsRunning);
        var messages = reopened.GetMessages(id);
        Assert.Equal(["99112233", "88112233", "95001122"], messages.Select(m => m.Phone));
        Assert.Equal([false, false, true], messages.Select(m => m.IsMonitor));
        // The expected stats leave out the monitor copy and count only the two real messages.
        Assert.Equal(new HistoryStats(1, 2, 0, 2), reopened.GetStats());
    }

    [Theory]
    [InlineData(null, null, null, 200, 0, "C B A")]
    [InlineData("1122", null, null, 200, 0, "B A")]
    [InlineData(" 9911 ", null, null, 200, 0, "C A")]
    [InlineData(null, -1, 1, 200, 0, "C B A")]
    [InlineData(null, 1, null, 200, 0, "")]
    [InlineData(null, null, -1, 200, 0, "")]
    [InlineData(null, null, null, 1, 1, "B")]
    public void ListCampaigns_filters_by_phone_part_and_start_window_newest_first(string? phone, int? fromHours, int? toHours, int take, int skip, string expected)
    {
        // Created in this order, so newest first lists C, B, A.
        Campaign("A", "99112233");
        Campaign("B", "88112233");
        Campaign("C", "99110000");
        var now = DateTimeOffset.Now;
        // Hours are relative to now. Null leaves that end of the start window open, so -1..+1
        // keeps all three and +1 or -1 alone keeps none.
        DateTimeOffset? At(int? hours) => hours is null ? null : now.AddHours(hours.Value);

        var list = _store.ListCampaigns(take, skip, phone, At(fromHours), At(toHours));

        Assert.Equal(expected, Templates(list));
    }

    [Fact]
    public void Stats_count_real_messages_only_and_today_from_local_midnight_and_phone_lookup_is_exact()
    {
        var id = Campaign("A");
        Record(id, "99112233", true);
        Record(id, "99112233", false);
        Record(id, "95001122", true, monitor: true);
        // Dated two days back, this message counts toward the totals but not toward today's
        // figure.
        Record(id, "99112234", true, at: DateTimeOffset.Now.AddDays(-2));

        var campaign = Assert.Single(_store.ListCampaigns());

        Assert.Equal(new HistoryStats(1, 2, 1, 1), _store.GetStats());
        // Campaign totals include the monitor copy: three successes and one failure.
        Assert.Equal((3, 1), (campaign.Sent, campaign.Failed));
        Assert.Equal([true, false], _store.GetMessagesForPhone("99112233").Select(m => m.Success));
        // Lookup by phone is an exact match, so a seven-digit prefix finds nothing, unlike the
        // substring filter of ListCampaigns.
        Assert.Empty(_store.GetMessagesForPhone("9911223"));
        Assert.Equal(["алдаа"], _store.GetMessages(id).Select(m => m.Error).OfType<string>());
    }

    [Fact]
    public void Prune_drops_only_finished_campaigns_older_than_the_window_with_their_messages()
    {
        var done = Campaign("done", "99112233");
        Finish(done);
        var running = Campaign("running", "88112233");

        // Both campaigns started moments ago, so a one-day window removes nothing.
        Assert.Equal(0, _store.Prune(TimeSpan.FromDays(1)));
        // With a zero window only the finished campaign goes; the running one stays however old it
        // is.
        Assert.Equal(1, _store.Prune(TimeSpan.Zero));

        Assert.Equal("running", Templates(_store.ListCampaigns()));
        Assert.Empty(_store.GetMessages(done));
        Assert.Single(_store.GetMessages(running));
    }

    [Fact]
    public void Interrupted_runs_are_closed_once_and_a_deleted_campaign_takes_its_messages()
    {
        var done = Campaign("done", "99112233");
        Finish(done);
        var running = Campaign("running", "88112233");

        _store.CloseInterrupted();
        // The second call finds nothing left to close and changes no rows.
        _store.CloseInterrupted();
        // The snapshot is taken before the delete so the closed run can still be inspected.
        var list = _store.ListCampaigns().ToDictionary(c => c.Template);
        _store.DeleteCampaign(running);
        // Deleting an id that does not exist must not throw.
        _store.DeleteCampaign(12345);

        Assert.Equal(("Interrupted", TimeSpan.Zero), (list["running"].Outcome, list["running"].Duration));
        Assert.Equal("Completed", list["done"].Outcome);
        Assert.Equal("done", Templates(_store.ListCampaigns()));
        Assert.Empty(_store.GetMessagesForPhone("88112233"));
        Assert.Single(_store.GetMessages(done));
    }

    [Fact]
    public void ResultExporter_writes_phone_mapped_columns_sms_count_status_time_and_error()
    {
        var sentAt = new DateTimeOffset(2024, 5, 1, 10, 30, 0, TimeSpan.FromHours(8));
        var sent = new Contact("99112233", new Dictionary<string, string> { ["B"] = "Болд", ["C"] = "1,234,500" })
        {
            // 161 GSM-7 characters need two concatenated segments, hence the SMS column value of
            // 2.
            Message = new string('a', 161), Status = DeliveryStatus.Sent, SentAt = sentAt,
        };
        var failed = new Contact("88112233", new Dictionary<string, string> { ["B"] = "Сараа", ["C"] = "арван" })
        {
            Status = DeliveryStatus.Failed, Error = "алдаа",
        };
        var path = Path.Combine(_dir, "result.xlsx");

        // Column D is ignored and left out. E has no header name, so its letter becomes the
        // heading.
        ResultExporter.Export(path, [sent, failed],
            [new("A", ColumnRole.Phone), new("B", ColumnRole.Text, "Нэр"), new("C", ColumnRole.Number, "Дүн"), new("D", ColumnRole.Ignore), new("E", ColumnRole.Text)]);

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet("Үр дүн");
        Assert.Equal(["Утас", "Нэр", "Дүн", "E", "Мессеж", "SMS", "Төлөв", "Илгээсэн", "Алдаа"], ws.Row(1).Cells(1, 9).Select(c => c.GetString()));
        // A Number column holding "1,234,500" is written as the numeric value 1234500.
        Assert.Equal(("99112233", 1234500.0, 2.0, "Илгээсэн"), (ws.Cell(2, 1).GetText(), ws.Cell(2, 3).GetDouble(), ws.Cell(2, 6).GetDouble(), ws.Cell(2, 7).GetText()));
        // The sent time is written in local time, compared with a one-second tolerance.
        Assert.Equal(sentAt.LocalDateTime, ws.Cell(2, 8).GetDateTime(), TimeSpan.FromSeconds(1));
        // An unparsable amount is kept as text. A contact with no message gets 0 SMS and an empty
        // sent time.
        Assert.Equal(("арван", 0.0, "Алдаа", "алдаа"), (ws.Cell(3, 3).GetText(), ws.Cell(3, 6).GetDouble(), ws.Cell(3, 7).GetText(), ws.Cell(3, 9).GetText()));
        Assert.True(ws.Cell(3, 8).IsEmpty());
    }

    [Fact]
    public void HistoryExporter_writes_messages_and_a_summary_sheet()
    {
        var id = _store.StartCampaign("Vonage (Nexmo)", "Сайн уу [Нэр]", null, EmptyPlan(2));
        var contact = new Contact("99112233");
        var at = new DateTimeOffset(2024, 5, 1, 10, 30, 0, TimeSpan.FromHours(8));
        _store.RecordMessage(id, new OutgoingMessage("99112233", "a", contact, 2, 3), SendResult.Ok("€3.50"), at);
        _store.RecordMessage(id, new OutgoingMessage("88112233", "b", contact), new SendResult(false, "алдаа", Info: "€3.40"), at);
        _store.RecordMessage(id, new OutgoingMessage("95001122", "c", null), SendResult.Ok(), at);
        var path = Path.Combine(_dir, "history.xlsx");

        HistoryExporter.Export(path, _store.ListCampaigns().Single(), _store.GetMessages(id));

        using var wb = new XLWorkbook(path);
        var messages = wb.Worksheet("Мессежүүд");
        // Column 5 holds the timestamp; it is left out of the string compare and checked
        // separately below.
        string Row(int r) => string.Join('|', messages.Row(r).Cells(1, 7).Where(c => c.Address.ColumnNumber != 5).Select(c => c.GetString()));
        Assert.Equal("Утас|Мессеж|Хэсэг|Төлөв|Алдаа / тайлбар|Хяналтын", Row(1));
        // Part numbers 2 and 3 show as "2/3", and the success info fills the error/note column.
        Assert.Equal("99112233|a|2/3|Илгээсэн|€3.50|", Row(2));
        // On failure the error text is shown, not the info.
        Assert.Equal("88112233|b||Алдаа|алдаа|", Row(3));
        // The message with no contact is the one flagged in the monitor column.
        Assert.Equal("95001122|c||Илгээсэн||Тийм", Row(4));
        Assert.Equal(at.LocalDateTime, messages.Cell(2, 5).GetDateTime(), TimeSpan.FromSeconds(1));
        var summary = wb.Worksheet("Илгээлт");
        // The null source and the other empty value both show as a dash.
        Assert.Equal(("—", "Vonage (Nexmo)", "—", "Сайн уу [Нэр]"), (summary.Cell(2, 2).GetText(), summary.Cell(3, 2).GetText(), summary.Cell(4, 2).GetText(), summary.Cell(11, 2).GetText()));
        // Recipients come from EmptyPlan(2). Two messages succeeded, counting the monitor copy,
        // and one failed.
        Assert.Equal((2.0, 2.0, 1.0), (summary.Cell(5, 2).GetDouble(), summary.Cell(7, 2).GetDouble(), summary.Cell(8, 2).GetDouble()));
    }
}
