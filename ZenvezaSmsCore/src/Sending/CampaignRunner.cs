/*
 * Sends a plan's messages one by one through a gateway, pausing, retrying and pacing between them,
 * while it tracks counts and each contact's delivery status. The loop, the local retry helper,
 * Finish and Report share the counters, the stopwatch and the set of failed contacts. Every exit
 * goes through Finish, which returns unprocessed contacts to Pending and builds the result. The
 * run stops on cancellation, on a fatal gateway result, on too many failures in a row, or at the
 * end of the plan.
 */
using System.Diagnostics;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zenveza.Sms.Core.Sending;

/// <summary>
/// SMS кампанит ажиллагааг явуулна: цувралаар илгээж, алдаануудыг дахин оролдуулж, дамжуулах хурдыг удаашруулж,
/// явцыг тайлагнаж, зогсоох боломж олгоно.
/// </summary>
public sealed class CampaignRunner
{
    private readonly ILogger _logger;
    /// <summary>
    /// Source of contact SentAt stamps and of all delays, so both follow the injected clock.
    /// </summary>
    private readonly TimeProvider _time;

    public CampaignRunner(ILogger<CampaignRunner>? logger = null, TimeProvider? time = null)
    {
        _logger = logger ?? NullLogger<CampaignRunner>.Instance;
        _time = time ?? TimeProvider.System;
    }

    public async Task<CampaignResult> RunAsync(
        CampaignPlan plan,
        ISmsGateway gateway,
        CampaignOptions options,
        IProgress<CampaignProgress>? progress = null,
        PauseController? pause = null,
        CancellationToken cancellationToken = default,
        Action<OutgoingMessage, SendResult>? onMessageCompleted = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var total = plan.Messages.Count;
        var processed = 0;
        var sent = 0;
        var failed = 0;
        var consecutiveErrors = 0;
        string? gatewayInfo = null;
        // Олон хэсэгтэй контактын аль нэг хэсэг амжилтгүй бол тэр контактыг «Sent» гэж тэмдэглэхгүй.
        var failedContacts = new HashSet<Contact>();

        _logger.LogInformation("Campaign started: {Total} SMS via {Gateway}", total, gateway.DisplayName);
        // Reports 0 of total before anything is sent.
        Report(null);

        for (var index = 0; index < total; index++)
        {
            var message = plan.Messages[index];

            try
            {
                if (pause is not null)
                    await pause.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                // Checked after the pause wait too, so a cancel while not paused still ends the
                // run before the next send.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                return Finish(CampaignOutcome.Cancelled, "Хэрэглэгч зогсоолоо.");
            }

            // Контактын эхний хэсгийг илгээж эхлэхэд «Sending» төлөвт оруулна.
            if (message.Contact is { } inFlightContact && message.Part == 1)
                inFlightContact.Status = DeliveryStatus.Sending;

            Report(message.Phone);

            SendResult result;
            try
            {
                result = await SendWithRetryAsync(gateway, message, options.RetriesPerMessage, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled send counts as neither sent nor failed, so the contact goes back to
                // Pending to be sent again later, unless an earlier part of it failed.
                if (message.Contact is { } half && !failedContacts.Contains(half)) half.Status = DeliveryStatus.Pending;
                return Finish(CampaignOutcome.Cancelled, "Хэрэглэгч зогсоолоо.");
            }

            // Counted only once a send returns, so a message cancelled mid-send stays in the
            // NotAttempted tally and in Finish's remainder.
            processed++;
            gatewayInfo = result.Info ?? gatewayInfo;

            // Callback exceptions are logged and swallowed so they cannot end the campaign or skip
            // the status updates below.
            try { onMessageCompleted?.Invoke(message, result); }
            catch (Exception callbackEx) { _logger.LogError(callbackEx, "Message-completed callback failed"); }

            if (result.Success)
            {
                sent++;
                consecutiveErrors = 0;
                // Контактыг зөвхөн сүүлчийн хэсэг нь амжилттай, өмнө нь алдаагүй бол «Sent» гэж тэмдэглэнэ.
                if (message.Contact is { } contact && !failedContacts.Contains(contact) && message.Part == message.PartCount)
                {
                    contact.Status = DeliveryStatus.Sent;
                    contact.SentAt = _time.GetLocalNow();
                }
            }
            else
            {
                failed++;
                consecutiveErrors++;
                _logger.LogWarning("Send to {Phone} failed: {Error}", message.Phone, result.Error);
                // Алдааг контакт дээр тэмдэглэнэ — дараагийн хэсгийн амжилт түүнийг «Sent» болгохгүйн тулд.
                if (message.Contact is { } failedContact)
                {
                    failedContact.Status = DeliveryStatus.Failed;
                    failedContact.Error = result.Error;
                    failedContacts.Add(failedContact);
                }
            }
            Report(message.Phone);

            if (result.Fatal)
                return Finish(CampaignOutcome.StoppedByGateway, result.Error);

            // Any success resets the streak, so with a limit of 5 only five failures in a row stop
            // the run; a limit of zero or less stops after the first message whatever its result.
            if (consecutiveErrors >= options.MaxConsecutiveErrors)
                return Finish(
                    CampaignOutcome.StoppedOnErrors,
                    $"Дараалан {consecutiveErrors} алдаа гарсан тул зогслоо. Төхөөрөмж, нэгж, сүлжээгээ шалгаад илгээгдээгүйг дахин илгээнэ үү.");

            // No delay follows the last message.
            if (index < total - 1 && options.DelayBetweenMessages > TimeSpan.Zero)
            {
                try { await Task.Delay(options.DelayBetweenMessages, _time, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return Finish(CampaignOutcome.Cancelled, "Хэрэглэгч зогсоолоо."); }
            }
        }

        return Finish(CampaignOutcome.Completed, null);

        // Makes up to retries + 1 attempts, waiting 2 s, then 4 s, 6 s and so on between them;
        // with retries = 2 the waits are 2 s and 4 s.
        async Task<SendResult> SendWithRetryAsync(ISmsGateway gw, OutgoingMessage item, int retries, CancellationToken ct)
        {
            for (var attempt = 0; ; attempt++)
            {
                SendResult result;
                try
                {
                    result = await gw.SendAsync(item.Phone, item.Text, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this token propagates; any other exception, including
                    // an OperationCanceledException from elsewhere, becomes a non-fatal failed
                    // result.
                    throw;
                }
                catch (Exception ex)
                {
                    result = SendResult.Fail(ex.Message, false);
                }

                // A fatal result is returned at once without retrying, and the caller then stops
                // the whole campaign. A result that is not retryable is returned at once too.
                if (result.Success || result.Fatal || !result.Retryable || attempt >= retries)
                    return result;

                _logger.LogInformation("Retrying {Phone} after error: {Error}", item.Phone, result.Error);
                // A cancel during this wait throws out to RunAsync, which ends the run as
                // Cancelled.
                await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1)), _time, ct).ConfigureAwait(false);
            }
        }

        CampaignResult Finish(CampaignOutcome outcome, string? message)
        {
            stopwatch.Stop();
            // Боловсруулагдаагүй, алдаагүй контактуудыг «Pending» төлөвт буцаана.
            foreach (var remainder in plan.Messages.Skip(processed))
            {
                // Skip(processed) starts at the message that was cancelled or never reached; a
                // contact already Sent or Failed keeps its status, while one left Sending goes
                // back to Pending.
                if (remainder.Contact is { Status: DeliveryStatus.Pending or DeliveryStatus.Sending } c
                    && !failedContacts.Contains(c))
                {
                    c.Status = DeliveryStatus.Pending;
                }
            }
            _logger.LogInformation("Campaign finished: {Outcome}, sent {Sent}, failed {Failed}", outcome, sent, failed);
            // NotAttempted is total minus processed, so a fatal stop counts its own message as
            // processed.
            return new CampaignResult(outcome, sent, failed, total - processed, stopwatch.Elapsed, message);
        }

        void Report(string? phone)
        {
            TimeSpan? eta = null;
            if (processed > 0 && processed < total)
            {
                // ETA is the average time per processed message times those left: 10 done in 20 s
                // of 50 gives 2 s each and 80 s remaining.
                var perMessage = stopwatch.Elapsed.Ticks / processed;
                eta = TimeSpan.FromTicks(perMessage * (total - processed));
            }
            progress?.Report(new CampaignProgress(processed, total, sent, failed, phone, stopwatch.Elapsed, eta, gatewayInfo));
        }
    }
}
