/*
 * Runs one SMS campaign at a time through a CampaignRunner on a worker thread, wrapping it in a
 * history record and raising events for the UI. RunAsync takes the gate without waiting, so a
 * second concurrent call fails at once. It then opens a history row and relays each progress
 * report to both the caller's IProgress and ProgressChanged. It records each processed message
 * only when a row exists, and closes the row when the run returns. Failures to open or close the
 * row are logged, not thrown. The finally block clears the pause, frees the gate and raises
 * BusyChanged, HistoryChanged and, for a returned result, Completed.
 */
using Zenveza.Sms.Core.Data;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Sending;

using Microsoft.Extensions.Logging;

namespace Zenveza.Sms.App.Services;

/// <summary>
/// Payload of Completed; IsScheduled is true whenever RunAsync was given a scheduleId.
/// </summary>
public sealed record CampaignCompletedEventArgs(
    CampaignResult Result,
    long CampaignId,
    string Source,
    bool IsScheduled,
    string GatewayName);

/// <summary>
/// Runs a campaign with the currently selected gateway and keeps the history database up to date.
/// Only one campaign can run at a time (a phone and a SIM modem are single-purpose).
/// </summary>
public sealed class CampaignService
{
    /// <summary>
    /// Capacity one, held for the whole of RunAsync; IsBusy treats a CurrentCount of 0 as a run in
    /// progress.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CampaignRunner runner;
    private readonly HistoryStore history;
    private readonly ILogger<CampaignService> logger;

    public CampaignService(CampaignRunner runner, HistoryStore history, ILogger<CampaignService> logger)
    {
        this.runner = runner;
        this.history = history;
        this.logger = logger;
    }

    public bool IsBusy => _gate.CurrentCount == 0;
    /// <summary>
    /// Exposes the active run's PauseController, so other code can pause it; null while idle.
    /// </summary>
    public PauseController? CurrentPause { get; private set; }

    public event EventHandler? BusyChanged;
    public event EventHandler? HistoryChanged;
    public event EventHandler<CampaignProgress>? ProgressChanged;
    public event EventHandler<CampaignCompletedEventArgs>? Completed;

    public async Task<(CampaignResult Result, long CampaignId)> RunAsync(
        CampaignPlan plan,
        ISmsGateway gateway,
        string template,
        string source,
        CampaignOptions options,
        IProgress<CampaignProgress>? progress = null,
        PauseController? pause = null,
        long? scheduleId = null,
        CancellationToken cancellationToken = default)
    {
        // A zero timeout means no queueing: if another run holds the gate, WaitAsync returns false
        // and this throws. Because this sits before the try, the finally never releases a gate
        // this call did not take.
        if (!await _gate.WaitAsync(0, cancellationToken))
            throw new InvalidOperationException("Өөр илгээлт явагдаж байна. Дууссаны дараа дахин оролдоно уу.");

        pause ??= new PauseController();
        CurrentPause = pause;
        BusyChanged?.Invoke(this, EventArgs.Empty);

        // Stays 0 when StartCampaign throws, and 0 then means there is no history row, which
        // switches off per-message and finish recording.
        long campaignId = 0;
        CampaignResult? result = null;
        try
        {
            try
            {
                campaignId = history.StartCampaign(gateway.DisplayName, template, source, plan, scheduleId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not start history record");
            }

            // Unlike Progress<T>, this relay calls both targets synchronously on whatever thread
            // the runner reports from.
            var relay = new RelayProgress(p =>
            {
                progress?.Report(p);
                ProgressChanged?.Invoke(this, p);
            });

            // The runner works on a background thread, so the per-recipient history logging done by
            // this callback stays off the UI thread.
            Action<OutgoingMessage, SendResult>? onProcessed =
                campaignId == 0 ? null : (message, sendResult) => history.RecordMessage(campaignId, message, sendResult, DateTimeOffset.Now);

            // Task.Run gets CancellationToken.None so an already-cancelled token cannot stop the
            // delegate from starting; cancellation is left to the runner through its own token.
            result = await Task.Run(
                () => runner.RunAsync(plan, gateway, options, relay, pause, cancellationToken, onProcessed),
                CancellationToken.None);

            if (campaignId != 0)
            {
                try
                {
                    history.FinishCampaign(campaignId, result);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Could not finish history record");
                }
            }

            return (result, campaignId);
        }
        finally
        {
            // Runs whether the runner returned or threw.
            CurrentPause = null;
            _gate.Release();
            BusyChanged?.Invoke(this, EventArgs.Empty);
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            // result stays null if the runner threw, so Completed fires only for runs that
            // returned a result.
            if (result is not null)
                Completed?.Invoke(this, new CampaignCompletedEventArgs(result, campaignId, source, scheduleId.HasValue, gateway.DisplayName));
        }
    }

    /// <summary>
    /// Minimal IProgress that forwards each value straight to a delegate, with no
    /// synchronization-context capture.
    /// </summary>
    private sealed class RelayProgress : IProgress<CampaignProgress>
    {
        private readonly Action<CampaignProgress> report;
        public RelayProgress(Action<CampaignProgress> report) => this.report = report;
        public void Report(CampaignProgress value) => report(value);
    }
}
