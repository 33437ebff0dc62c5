/*
 * Covers two parts of the core: ColumnDetector guessing header presence and column roles from a
 * SheetPreview, and ScheduleStore keeping scheduled campaigns in an SQLite file under a per-test
 * temporary directory. The schedule tests add rows with Add and move them through statuses with
 * SetStatus, Complete, MarkMissed and Reschedule. They read the rows back through List, Due,
 * NextRunAt and GetPayload.
 */
using Microsoft.Data.Sqlite;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Data;
using Zenveza.Sms.Core.Sending;

namespace Zenveza.Sms.Core.Tests;

public sealed class ScheduleAndDetectionTests : IDisposable
{
    /// <summary>
    /// A new Guid in the name means no two test instances share a database file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenveza-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ScheduleStore _store;

    public ScheduleAndDetectionTests() => _store = new ScheduleStore(new AppDatabase(Path.Combine(_dir, "app.db")));

    public void Dispose()
    {
        // Microsoft.Data.Sqlite pools connections, and a pooled connection keeps the file open.
        // Clearing the pools first lets the directory be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// The preview always claims the four columns A to D and rows 1 through the row count, even
    /// when rows have fewer cells, as in the second detection test.
    /// </summary>
    private static SheetPreview Preview(params string[][] rows) =>
        new("Sheet1", ["A", "B", "C", "D"], rows, 1, rows.Length);

    [Fact]
    public void Detect_WithHeaderRow_FindsPhoneTextAndNumberColumns()
    {
        // The header " Утас " is padded, column D is blank throughout, and the last row has no
        // phone. Detection still gives A the Phone role with a trimmed header and gives D Ignore.
        // Sample is the first data row's value.
        var preview = Preview(
            [" Утас ", "Нэр", "Дүн", ""],
            ["99112233", "Бат", "1,234,500", ""],
            ["+976 88112233", "Дорж", "50000", ""],
            ["", "Сараа", "12000", ""]);

        Assert.True(ColumnDetector.LooksLikeHeader(preview));
        var columns = ColumnDetector.Detect(preview, firstRowIsHeader: true);

        Assert.Equal(["A", "B", "C", "D"], columns.Select(c => c.Letter));
        Assert.Equal(["Утас", "Нэр", "Дүн", ""], columns.Select(c => c.Header));
        Assert.Equal([ColumnRole.Phone, ColumnRole.Text, ColumnRole.Number, ColumnRole.Ignore], columns.Select(c => c.Role));
        Assert.Equal(["99112233", "Бат", "1,234,500", ""], columns.Select(c => c.Sample));
    }

    [Fact]
    public void Detect_WithoutHeaderRow_UsesFirstRowAsData()
    {
        var preview = Preview(
            ["99112233", "Бат", "1000"],
            ["88112233", "Дорж", "2000"]);

        // A first row that already holds a phone and a number is not taken as a header. Column D
        // is absent from every row, yet it still comes back as Ignore.
        Assert.False(ColumnDetector.LooksLikeHeader(preview));
        var columns = ColumnDetector.Detect(preview, firstRowIsHeader: false);

        Assert.All(columns, c => Assert.Equal(string.Empty, c.Header));
        Assert.Equal([ColumnRole.Phone, ColumnRole.Text, ColumnRole.Number, ColumnRole.Ignore], columns.Select(c => c.Role));
        Assert.Equal("99112233", columns[0].Sample);
    }

    [Fact]
    public void Add_StoresRowAndPayloadThatRoundTrips()
    {
        // The value is held under both the column letter and the header name, the same shape as
        // imported contacts. The second contact uses the phone-only constructor.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["B"] = "Бат", ["Нэр"] = "Бат" };
        Contact[] contacts = [new("99112233", fields, 2), new("88112233")];
        ColumnMapping[] mappings = [new("A", ColumnRole.Phone), new("B", ColumnRole.Text, "Нэр")];
        var options = new CampaignOptions
        {
            Shuffle = true,
            Render = new() { Transliterate = false },
            MonitorNumber = "95112233",
            Checkpoints = MonitorCheckpoints.Start | MonitorCheckpoints.Finish,
            DelayBetweenMessages = TimeSpan.FromSeconds(7),
        };
        var runAt = new DateTimeOffset(2030, 5, 1, 9, 30, 0, TimeSpan.FromHours(8));

        // Recipients in the stored record equals the contact count, 2, and a new record starts as
        // Scheduled.
        long id = _store.Add("Сарын төлбөр", runAt, "Сайн байна уу {Нэр}", "list.xlsx", contacts, mappings, options);

        var record = Assert.Single(_store.List(true));
        Assert.Equal((id, "Сарын төлбөр", "Сайн байна уу {Нэр}", "list.xlsx", 2, ScheduleStatus.Scheduled),
            (record.Id, record.Name, record.Template, record.Source, record.Recipients, record.Status));
        Assert.Equal(runAt, record.RunAt);

        var payload = _store.GetPayload(id)!;
        var restored = payload.Contacts.Select(c => c.ToContact()).ToList();
        Assert.Equal(["99112233", "88112233"], restored.Select(c => c.Phone));
        // Lookup still ignores case after the payload round trip, and the phone-only contact comes
        // back with an empty field set.
        Assert.Equal("Бат", restored[0]["нэр"]);
        Assert.Empty(restored[1].Fields);
        Assert.Equal(mappings, payload.Mappings);
        Assert.Equal((true, false, "95112233", MonitorCheckpoints.Start | MonitorCheckpoints.Finish, TimeSpan.FromSeconds(7)),
            (payload.Options.Shuffle, payload.Options.Render.Transliterate, payload.Options.MonitorNumber, payload.Options.Checkpoints, payload.Options.DelayBetweenMessages));
    }

    [Fact]
    public void StatusChanges_DriveListNextRunDueAndOutcome()
    {
        var now = DateTimeOffset.Now;
        // Three schedules at +1h, +3h and -1h; only the past one is due at now.
        long early = Add("early", now.AddHours(1));
        long late = Add("late", now.AddHours(3));
        long past = Add("past", now.AddHours(-1));

        Assert.Equal([past], _store.Due(now).Select(r => r.Id));

        _store.SetStatus(early, ScheduleStatus.Cancelled, "Хэрэглэгч цуцалсан");
        _store.SetStatus(past, ScheduleStatus.Running, null);
        // With early cancelled and past running, the next run is late at +3h, because NextRunAt
        // ignores Running and Cancelled rows. List(false) hides the cancelled row and List(true)
        // shows it. Both order rows by RunAt, not by id.
        Assert.Equal(now.AddHours(3), _store.NextRunAt());
        Assert.Equal([past, late], _store.List(false).Select(r => r.Id));
        Assert.Equal([past, early, late], _store.List(true).Select(r => r.Id));

        // Complete sets the final status, the note and the id of the campaign that ran.
        _store.Complete(past, ScheduleStatus.Completed, "Дууслаа", 42);
        var done = _store.List(true).Single(r => r.Id == past);
        Assert.Equal((ScheduleStatus.Completed, "Дууслаа", 42L), (done.Status, done.StatusNote, done.CampaignId));

        _store.Delete(late);
        // Once the only Scheduled row is deleted, NextRunAt is null, and GetPayload returns null
        // for an id that no longer exists.
        Assert.Null(_store.NextRunAt());
        Assert.Null(_store.GetPayload(late));
    }

    [Fact]
    public void MarkMissed_ClosesPastAndRunningRows_AndRescheduleRevivesThem()
    {
        var now = DateTimeOffset.Now;
        long missed = Add("missed", now.AddMinutes(-5));
        long running = Add("running", now.AddMinutes(-1));
        long future = Add("future", now.AddHours(1));
        _store.SetStatus(running, ScheduleStatus.Running, null);

        // The overdue Scheduled row becomes Missed and the Running row becomes Failed with a note;
        // both count toward the returned 2. The future row is left untouched.
        Assert.Equal(2, _store.MarkMissed(now));
        var byId = _store.List(true).ToDictionary(r => r.Id);
        Assert.Equal(ScheduleStatus.Missed, byId[missed].Status);
        Assert.Equal(ScheduleStatus.Failed, byId[running].Status);
        Assert.NotNull(byId[running].StatusNote);
        Assert.Equal(ScheduleStatus.Scheduled, byId[future].Status);

        // Reschedule returns a Missed row to Scheduled at the new time and clears its note, which
        // makes it the next run.
        _store.Reschedule(missed, now.AddMinutes(30));
        var revived = _store.List(true).Single(r => r.Id == missed);
        Assert.Equal((ScheduleStatus.Scheduled, (string?)null), (revived.Status, revived.StatusNote));
        Assert.Equal(now.AddMinutes(30), _store.NextRunAt());
    }

    /// <summary>
    /// Adds a one-contact schedule with default options, which is enough for the status and timing
    /// tests.
    /// </summary>
    private long Add(string name, DateTimeOffset runAt) =>
        _store.Add(name, runAt, "Сайн уу", null, [new Contact("99112233")], [new ColumnMapping("A", ColumnRole.Phone)], new CampaignOptions());
}
