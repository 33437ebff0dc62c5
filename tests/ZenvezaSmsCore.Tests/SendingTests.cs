/*
 * Tests campaign planning and sending: CampaignPlanner.Build turns contacts and a template into a
 * plan of messages, and CampaignRunner.RunAsync sends that plan through a gateway and updates each
 * contact's status. Three test doubles make the runs predictable. InstantTime replaces real waits
 * and records them, ScriptedGateway answers each send from a script, and ListProgress stores every
 * progress report. Each test builds contacts, options and a plan, runs or inspects it, and then
 * checks counts, statuses and the recorded waits.
 */
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Messaging;
using Zenveza.Sms.Core.Sending;
using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.Core.Tests;

/// <summary>A clock whose timers fire at once; it records every wait it was asked for.</summary>
internal sealed class InstantTime : TimeProvider
{
    /// <summary>
    /// Each requested timer due time, in call order, so tests can assert the exact waits the runner
    /// asked for.
    /// </summary>
    public List<TimeSpan> Delays { get; } = [];

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        // Locked because timer callbacks run on thread-pool threads while the runner may be asking
        // for the next timer.
        lock (Delays) Delays.Add(dueTime);
        // The callback is queued at once whatever dueTime says, so a wait of any length finishes
        // almost immediately.
        ThreadPool.QueueUserWorkItem(_ => callback(state));
        // The returned timer does nothing: Change reports success and disposing it is a no-op,
        // because the callback has already been queued.
        return new NoTimer();
    }

    private sealed class NoTimer : ITimer
    {
        public bool Change(TimeSpan dueTime, TimeSpan period) => true;
        public void Dispose() { }
        public ValueTask DisposeAsync() => default;
    }
}

/// <summary>A gateway whose answer to each call comes from the test.</summary>
internal sealed class ScriptedGateway(Func<int, CancellationToken, Task<SendResult>> send) : ISmsGateway
{
    /// <summary>'S' answers success and 'F' a retryable failure, one letter per call.</summary>
    public ScriptedGateway(string script)
        : this((i, _) => Task.FromResult(script[i] == 'S' ? SendResult.Ok() : SendResult.Fail($"алдаа {i}"))) { }

    /// <summary>
    /// Counts the calls and also serves as the zero-based index passed to the script, so the first
    /// send reads script position 0.
    /// </summary>
    public int Calls { get; private set; }
    public GatewayKind Kind => GatewayKind.Modem;
    public string DisplayName => "Тест";
    public bool IsReady => true;
    public string NotReadyReason => string.Empty;

    public Task<SendResult> SendAsync(string phone, string text, CancellationToken cancellationToken) =>
        send(Calls++, cancellationToken);
}

/// <summary>
/// Adds each report synchronously, unlike Progress&lt;T&gt;, which may post to a synchronization
/// context, so Items is complete when RunAsync returns.
/// </summary>
internal sealed class ListProgress<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) => Items.Add(value);
}

public sealed class SendingTests
{
    /// <summary>
    /// Phone is "9900000" plus n, which gives eight digits for n from 1 to 9. Fields are matched
    /// case-insensitively.
    /// </summary>
    private static Contact Person(int n, string? name = null) =>
        new($"9900000{n}", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Нэр"] = name ?? $"Хүн{n}" });

    private static Contact[] People(int count) => Enumerable.Range(1, count).Select(n => Person(n)).ToArray();

    /// <summary>
    /// No retries and no delay, so each send is tried once and no wait is requested between
    /// messages.
    /// </summary>
    private static CampaignOptions Quick() => new() { RetriesPerMessage = 0, DelayBetweenMessages = TimeSpan.Zero };

    private static CampaignPlan Plan(IEnumerable<Contact> contacts, CampaignOptions? options = null, string template = "Сайн уу [Нэр]") =>
        CampaignPlanner.Build(contacts, new MessageTemplate(template), options ?? Quick());

    /// <summary>
    /// One letter per contact in order: S sent, F failed, P pending, and ? for any other status,
    /// such as Skipped.
    /// </summary>
    private static string Statuses(IEnumerable<Contact> contacts) =>
        string.Concat(contacts.Select(c => c.Status switch
        {
            DeliveryStatus.Sent => 'S', DeliveryStatus.Failed => 'F', DeliveryStatus.Pending => 'P', _ => '?',
        }));

    [Fact]
    public async Task Plan_from_settings_runs_through_the_simulation_gateway_and_marks_contacts_sent()
    {
        var contacts = new[] { Person(1, "Болд"), Person(2, "Сараа"), Person(3, "Дорж") };
        // The monitor is only at Finish, so the three contacts give four messages, and
        // DelaySeconds 3 becomes the wait between messages.
        var options = new AppSettings { DelaySeconds = 3, MonitorNumber = "88001122", MonitorCheckpoints = MonitorCheckpoints.Finish }.ToCampaignOptions();
        var time = new InstantTime();
        var progress = new ListProgress<CampaignProgress>();

        var plan = CampaignPlanner.Build(contacts, new MessageTemplate("Сайн байна уу [Нэр]"), options);
        var result = await new CampaignRunner(time: time).RunAsync(plan, new SimulationGateway(), options, progress);

        // Sent counts messages, not contacts: three contact messages plus the finish monitor
        // message make 4.
        Assert.Equal((CampaignOutcome.Completed, 4, 0, 0), (result.Outcome, result.Sent, result.Failed, result.NotAttempted));
        Assert.Equal("SSS", Statuses(contacts));
        Assert.All(contacts, c => Assert.NotNull(c.SentAt));
        Assert.Equal("Sain baina uu Bold", contacts[0].Message);
        // Four messages need three gaps, so three 3-second waits, with none before the first
        // message or after the last.
        Assert.Equal([3, 3, 3], time.Delays.Select(d => d.TotalSeconds));
        var last = progress.Items[^1];
        // The monitor message counts as processed, so progress ends at 4 of 4, or 100%.
        Assert.Equal((4, 4, 100.0), (last.Processed, last.Total, last.Percent));
        Assert.NotNull(last.GatewayInfo);
    }

    [Theory]
    [InlineData(true, 1, 2)]
    [InlineData(false, 0, 3)]
    public void Build_skips_sent_blacklisted_duplicate_and_empty_contacts_and_warns_once_per_missing_field(bool skipSent, int alreadySent, int recipients)
    {
        var sent = Person(1, "А");
        sent.Status = DeliveryStatus.Sent;
        var black = Person(2, "Б");
        var first = Person(3, "В");
        first.Status = DeliveryStatus.Failed;
        first.Error = "өмнөх алдаа";
        // Same phone and same rendered text as first, so it counts as the one duplicate.
        // samePhoneOtherText renders different text and is kept as its own recipient.
        var duplicate = Person(3, "В");
        var samePhoneOtherText = Person(3, "Г");
        // Both fields are present but empty, so the rendered text is blank and the contact is
        // skipped as empty rather than warned about.
        var empty = new Contact("99000004", new Dictionary<string, string> { ["Нэр"] = "", ["Код"] = "" });
        var options = Quick();
        // With skipSent true, the already-sent contact is left out (2 recipients, 1 already sent).
        // With false it is sent again (3 recipients, 0 already sent).
        options.SkipAlreadySent = skipSent;
        options.Render = new RenderOptions { Transliterate = false };

        var plan = CampaignPlanner.Build([sent, black, first, duplicate, samePhoneOtherText, empty],
            new MessageTemplate("[Нэр] [Код]"), options, new HashSet<string> { "99000002" });

        // Recipients: first and samePhoneOtherText, plus sent when skipSent is false. Black,
        // duplicate and empty are left out.
        Assert.Equal((recipients, 1, 1, alreadySent), (plan.Recipients, plan.Blacklisted, plan.Duplicates, plan.AlreadySent));
        Assert.Equal(recipients, plan.SmsCount);
        // Several Person contacts lack the [Код] field, yet only one warning is expected.
        Assert.Contains("[Код]", Assert.Single(plan.Warnings));
        // Planning resets a previously failed contact to Pending, clears its error, and leaves the
        // missing placeholder in the text unchanged.
        Assert.Equal((DeliveryStatus.Pending, null, "В [Код]"), (first.Status, first.Error, first.Message));
        Assert.Equal(skipSent ? DeliveryStatus.Sent : DeliveryStatus.Pending, sent.Status);
        // Each skipped contact carries its own reason text, checked in the order black, duplicate,
        // empty.
        Assert.Equal(["Хар жагсаалтад байна", "Давхардсан", "Мессеж хоосон"], new[] { black, duplicate, empty }.Select(c => c.Error));
        Assert.All(new[] { black, duplicate, empty }, c => Assert.Equal(DeliveryStatus.Skipped, c.Status));
    }

    [Theory]
    [InlineData(LongMessageMode.Concatenated, "1/1")]
    [InlineData(LongMessageMode.SeparateMessages, "1/2 2/2")]
    public void Long_messages_go_as_one_sms_or_as_numbered_single_parts(LongMessageMode mode, string parts)
    {
        var options = Quick();
        options.LongMessages = mode;
        options.Render = new RenderOptions { Transliterate = false };

        // Eight repeats of a 13-character Cyrillic phrase joined by spaces give 111 characters,
        // more than SmsEncoding.Ucs2Single allows. Separate mode therefore makes two parts, while
        // concatenated mode sends one message marked 1/1.
        var plan = Plan([Person(1)], options, string.Join(' ', Enumerable.Repeat("Сайн байна уу", 8)));

        Assert.Equal(parts, string.Join(' ', plan.Messages.Select(m => $"{m.Part}/{m.PartCount}")));
        // Only separate parts are held to the single-SMS limit; a concatenated message may be
        // longer.
        Assert.All(plan.Messages, m => Assert.True(mode == LongMessageMode.Concatenated || m.Text.Length <= SmsEncoding.Ucs2Single));
        Assert.Equal(1, plan.Recipients);
    }

    [Theory]
    [InlineData("88001122", MonitorCheckpoints.Start | MonitorCheckpoints.Quarter | MonitorCheckpoints.Half | MonitorCheckpoints.ThreeQuarters | MonitorCheckpoints.Finish, "McMcMcMcM", "4 SMS ilgeej ehellee")]
    [InlineData("88001122", MonitorCheckpoints.Half | MonitorCheckpoints.Finish, "ccMccM", "50% (2/4)")]
    [InlineData("+976 8800 1122", MonitorCheckpoints.ThreeQuarters, "cccMc", "75% (3/4)")]
    [InlineData("123", MonitorCheckpoints.Start, "cccc", null)]
    [InlineData("88001122", MonitorCheckpoints.None, "cccc", null)]
    public void Monitor_messages_sit_at_their_checkpoints(string monitor, MonitorCheckpoints checkpoints, string layout, string? firstMonitorText)
    {
        var options = Quick();
        options.MonitorNumber = monitor;
        options.Checkpoints = checkpoints;

        // Four contacts give the checkpoints whole positions: Quarter after 1 message, Half after
        // 2, ThreeQuarters after 3, Finish after 4, and Start before all of them.
        var plan = Plan(People(4), options);

        // M is a monitor message and c a contact message. The invalid monitor "123" and None both
        // give no monitor messages.
        Assert.Equal(layout, string.Concat(plan.Messages.Select(m => m.IsMonitor ? 'M' : 'c')));
        // The spaced "+976 8800 1122" form is expected to be sent to the bare 88001122.
        Assert.All(plan.Messages.Where(m => m.IsMonitor), m => Assert.Equal("88001122", m.Phone));
        if (firstMonitorText is not null) Assert.Contains(firstMonitorText, plan.Messages.First(m => m.IsMonitor).Text);
        Assert.Equal(4, plan.Recipients);
    }

    [Fact]
    public void Limit_keeps_the_first_real_messages_and_drops_monitor_ones()
    {
        var contacts = People(3);
        var options = Quick();
        options.MonitorNumber = "88001122";
        options.Checkpoints = MonitorCheckpoints.Start | MonitorCheckpoints.Finish;
        var plan = Plan(contacts, options);

        // The plan runs M c c c M. Limiting to 1 keeps only the first contact message and drops
        // both monitor messages.
        var limited = CampaignPlanner.Limit(plan, 1);

        var only = Assert.Single(limited.Messages);
        Assert.Same(contacts[0], only.Contact);
        Assert.Equal((1, 1), (limited.Recipients, limited.SmsCount));
        // Limiting leaves contact statuses untouched, so the dropped contacts stay Pending.
        Assert.Equal("PPP", Statuses(contacts));
    }

    [Theory]
    [InlineData("FFS", true, 3, "2 4", null)]
    [InlineData("FFFF", false, 3, "2 4", "алдаа")]
    [InlineData("NS", false, 1, "", "хариу ирсэнгүй")]
    [InlineData("TS", false, 1, "", "порт хаалттай")]
    public async Task Failed_sends_are_retried_after_growing_waits_unless_not_retryable(string script, bool sent, int calls, string waits, string? error)
    {
        var contact = Person(1);
        var plan = Plan([contact]);
        var options = Quick();
        // Retries come from the options given to RunAsync, not from the Quick options the plan was
        // built with. Two retries allow up to three calls.
        options.RetriesPerMessage = 2;
        var time = new InstantTime();
        // T throws, N is a failure marked not retryable, F is a retryable failure, and anything
        // else succeeds.
        var gateway = new ScriptedGateway((i, _) => script[i] switch
        {
            'T' => throw new InvalidOperationException("порт хаалттай"),
            'N' => Task.FromResult(SendResult.Fail("хариу ирсэнгүй", retryable: false)),
            'F' => Task.FromResult(SendResult.Fail("алдаа")),
            _ => Task.FromResult(SendResult.Ok()),
        });

        var result = await new CampaignRunner(time: time).RunAsync(plan, gateway, options);

        Assert.Equal(calls, gateway.Calls);
        // Waits double between attempts: 2 s after the first failure and 4 s after the second.
        // "FFFF" stops after three calls with the last error kept. A non-retryable failure or a
        // thrown exception gets no retry and no wait.
        Assert.Equal(waits, string.Join(' ', time.Delays.Select(d => d.TotalSeconds)));
        Assert.Equal((sent ? 1 : 0, CampaignOutcome.Completed), (result.Sent, result.Outcome));
        Assert.Equal(sent ? DeliveryStatus.Sent : DeliveryStatus.Failed, contact.Status);
        Assert.Equal(error, contact.Error);
    }

    [Theory]
    [InlineData("FSFSF", CampaignOutcome.Completed, 0, "FSFSF")]
    [InlineData("SFFSS", CampaignOutcome.StoppedOnErrors, 2, "SFFPP")]
    public async Task Only_an_unbroken_run_of_errors_stops_the_campaign(string script, CampaignOutcome outcome, int notAttempted, string statuses)
    {
        var contacts = People(5);
        var options = Quick();
        // The run stops only when two failures come in a row. In "SFFSS" that happens at the third
        // contact, so two contacts are never attempted.
        options.MaxConsecutiveErrors = 2;

        var result = await new CampaignRunner().RunAsync(Plan(contacts), new ScriptedGateway(script), options);

        Assert.Equal((outcome, notAttempted), (result.Outcome, result.NotAttempted));
        Assert.Equal(statuses, Statuses(contacts));
        if (outcome == CampaignOutcome.StoppedOnErrors) Assert.Contains("Дараалан 2 алдаа", result.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_fatal_result_stops_at_once_without_retrying(bool lowBalance)
    {
        var contacts = People(3);
        var options = Quick();
        options.RetriesPerMessage = 2;
        // Two stopping answers: a success that also asks to stop (counted as sent) and a failure
        // with an invalid token (counted as failed). Both end the run after one call, with no
        // retries.
        var answer = lowBalance
            ? new SendResult(true, "Үлдэгдэл дууссан", Info: "€0.10", ShouldStop: true)
            : SendResult.Fail("Нэвтрэх эрх буруу", tokenInvalid: true);
        var gateway = new ScriptedGateway((_, _) => Task.FromResult(answer));

        var result = await new CampaignRunner(time: new InstantTime()).RunAsync(Plan(contacts), gateway, options);

        Assert.Equal(1, gateway.Calls);
        Assert.Equal((CampaignOutcome.StoppedByGateway, answer.Error, 2), (result.Outcome, result.Message, result.NotAttempted));
        // The first contact is sent or failed depending on the answer; the other two stay Pending
        // and are counted as not attempted.
        Assert.Equal((lowBalance ? 1 : 0, lowBalance ? 0 : 1), (result.Sent, result.Failed));
        Assert.Equal(lowBalance ? "SPP" : "FPP", Statuses(contacts));
    }

    [Fact]
    public async Task A_contact_with_a_failed_part_is_not_marked_sent_and_a_throwing_callback_is_ignored()
    {
        var split = Person(1);
        var single = Person(2);
        // Two parts of one contact's message, then a single message for another contact.
        var plan = new CampaignPlan(
            [new("99000001", "a", split, 1, 2), new("99000001", "b", split, 2, 2), new("99000002", "c", single)],
            2, 0, 0, 0, []);

        // Script FSS fails the first part, so split becomes Failed even though its second part
        // succeeds. The throwing callback must not stop the run.
        var result = await new CampaignRunner().RunAsync(plan, new ScriptedGateway("FSS"), Quick(),
            onMessageCompleted: (_, _) => throw new InvalidOperationException("callback"));

        // Counts are per message: two successful sends and one failure.
        Assert.Equal((CampaignOutcome.Completed, 2, 1), (result.Outcome, result.Sent, result.Failed));
        Assert.Equal("FS", Statuses([split, single]));
        // The error from the first failed part is kept after the later part succeeds.
        Assert.Equal("алдаа 0", split.Error);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Cancelling_leaves_unsent_contacts_pending(bool duringSend)
    {
        var contacts = People(3);
        using var cts = new CancellationTokenSource();
        var gateway = new ScriptedGateway(async (i, ct) =>
        {
            // The first call succeeds. When duringSend is true, the second call cancels and then
            // waits on the token, so the send itself is interrupted.
            if (i == 0 || !duringSend) return SendResult.Ok();
            cts.Cancel();
            await Task.Delay(Timeout.Infinite, ct);
            return SendResult.Ok();
        });

        // When duringSend is false, the callback cancels after the first message completes, so no
        // second call is made.
        var result = await new CampaignRunner().RunAsync(Plan(contacts), gateway, Quick(), cancellationToken: cts.Token,
            onMessageCompleted: (_, _) => { if (!duringSend) cts.Cancel(); });

        // The interrupted or unstarted contacts stay Pending rather than Failed and count as not
        // attempted.
        Assert.Equal((CampaignOutcome.Cancelled, 1, 0, 2), (result.Outcome, result.Sent, result.Failed, result.NotAttempted));
        Assert.Equal("SPP", Statuses(contacts));
        Assert.Equal(duringSend ? 2 : 1, gateway.Calls);
    }
}
