using Microsoft.Extensions.Logging;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Data;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Messaging;
using Zenveza.Sms.Core.Sending;
using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.App.Services;

/// <summary>
/// Цагийг ажиглаж, хугацаа нь болсон хуваарьт илгээлтийг <see cref="CampaignService"/>-ээр явуулна.
/// </summary>
public sealed class SchedulerService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(20);

    private readonly ScheduleStore _store;
    private readonly CampaignService _campaigns;
    private readonly GatewayProvider _gateways;
    private readonly LicenseService _license;
    private readonly ISettingsStore _settings;
    private readonly ILogger<SchedulerService> _logger;
    private readonly CancellationTokenSource _stop = new();
    private readonly Timer _timer;
    private int _ticking;

    public SchedulerService(ScheduleStore store, CampaignService campaigns, GatewayProvider gateways,
        LicenseService license, ISettingsStore settings, ILogger<SchedulerService> logger)
    {
        _store = store;
        _campaigns = campaigns;
        _gateways = gateways;
        _license = license;
        _settings = settings;
        _logger = logger;
        _timer = new Timer(_ => _ = TickAsync());
    }

    /// <summary>Raised whenever a schedule's status changes.</summary>
    public event EventHandler? SchedulesChanged;

    /// <summary>
    /// Marks what passed while the program was closed as Missed (and rows a crash left Running as
    /// Failed), then starts watching the clock.
    /// </summary>
    public void Start()
    {
        try
        {
            if (_store.MarkMissed(DateTimeOffset.Now) > 0) NotifyChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not close missed schedules");
        }
        _timer.Change(Interval, Interval);
    }

    public void NotifyChanged() => SchedulesChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Runs one schedule now with the given gateway and records how it ended.</summary>
    public async Task RunJobAsync(ScheduleRecord record, ISmsGateway gateway)
    {
        var refusal = !gateway.IsReady ? gateway.NotReadyReason
            // Only the simulation gateway is free of the licence, as for a manual send.
            : gateway.Kind != GatewayKind.Simulation && !_license.IsLicensed ? _license.Status.Message
            : null;
        var payload = refusal is null ? _store.GetPayload(record.Id) : null;
        if (refusal is not null || payload is null)
        {
            _store.SetStatus(record.Id, ScheduleStatus.Failed, refusal ?? "Хуваарийн өгөгдөл олдсонгүй.");
            NotifyChanged();
            return;
        }

        var plan = CampaignPlanner.Build(
            payload.Contacts.Select(c => c.ToContact()),
            new MessageTemplate(record.Template),
            payload.Options,
            blacklist: _settings.Current.Blacklist.Select(PhoneNumber.Normalize).OfType<string>().ToHashSet());

        _store.SetStatus(record.Id, ScheduleStatus.Running, null);
        NotifyChanged();
        try
        {
            var (result, campaignId) = await _campaigns.RunAsync(plan, gateway, record.Template, record.Name,
                payload.Options, scheduleId: record.Id, cancellationToken: _stop.Token);
            var status = result.Outcome == CampaignOutcome.Completed ? ScheduleStatus.Completed : ScheduleStatus.Failed;
            _store.Complete(record.Id, status, result.Message, campaignId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scheduled campaign {Id} failed", record.Id);
            _store.SetStatus(record.Id, ScheduleStatus.Failed, ex.Message);
        }
        NotifyChanged();
    }

    private async Task TickAsync()
    {
        // A run can outlast the interval; the next tick then leaves it alone.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            foreach (var record in _store.Due(DateTimeOffset.Now))
            {
                // A manual send holds the modem; the schedule waits for the next tick.
                if (_campaigns.IsBusy || _stop.IsCancellationRequested) break;
                await RunJobAsync(record, _gateways.Current);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scheduler tick failed");
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _stop.Cancel();
    }
}
