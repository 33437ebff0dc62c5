/*
 * Backs the schedule page: it lists ScheduleStore records, including those from the store's
 * List(true) call, as ScheduleItem wrappers and offers cancel, delete, reschedule and run-now
 * commands. Each changing command first confirms through DialogService, then writes through the
 * store and calls Refresh. Refresh is also run on the dispatcher whenever SchedulerService raises
 * SchedulesChanged. Run-now checks campaign activity, then the license and then gateway readiness
 * before handing the record and gateway to the scheduler. ScheduleItem adds the status, time and
 * eligibility text the view binds to.
 */
using System.Windows;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Data;

namespace Zenveza.Sms.App.ViewModels;

public sealed partial class ScheduleViewModel : ObservableObject
{
    private readonly ScheduleStore _store;
    private readonly SchedulerService _scheduler;
    private readonly GatewayProvider _gateways;
    private readonly CampaignService _campaigns;
    private readonly LicenseService _license;
    private readonly DialogService _dialogs;

    public ObservableCollection<ScheduleItem> Items { get; } = new();

    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _nextRun = string.Empty;

    public ScheduleViewModel(ScheduleStore store, SchedulerService scheduler, GatewayProvider gateways,
        CampaignService campaigns, LicenseService license, DialogService dialogs)
    {
        _store = store;
        _scheduler = scheduler;
        _gateways = gateways;
        _campaigns = campaigns;
        _license = license;
        _dialogs = dialogs;
        scheduler.SchedulesChanged += (_, _) => Application.Current.Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    [RelayCommand]
    public void Refresh()
    {
        // The list is rebuilt from the store each time, so earlier ScheduleItem instances are not
        // reused.
        Items.Clear();
        foreach (var r in _store.List(true))
            Items.Add(new ScheduleItem(r));
        IsEmpty = Items.Count == 0;
        var next = _store.NextRunAt();
        // A null NextRunAt gives the fallback message instead of a formatted time.
        NextRun = next is { } n ? $"Дараагийн илгээлт: {n:yyyy-MM-dd HH:mm}" : "Товлогдсон илгээлт алга";
    }

    [RelayCommand]
    private async Task CancelAsync(ScheduleItem? item)
    {
        // Only Scheduled records can be cancelled. A null item means the command had no parameter.
        if (item is null || !item.IsPending) return;
        if (!await _dialogs.ConfirmAsync("Цуцлах", $"\"{item.Record.Name}\" хуваарьт илгээлтийг цуцлах уу?", "Цуцлах", "Болих"))
            return;
        _store.SetStatus(item.Record.Id, ScheduleStatus.Cancelled, "Хэрэглэгч цуцалсан");
        Refresh();
    }

    [RelayCommand]
    private async Task DeleteAsync(ScheduleItem? item)
    {
        // A Running record cannot be deleted. The same guard protects rescheduling and run-now.
        if (item is null || item.Record.Status == ScheduleStatus.Running) return;
        if (!await _dialogs.ConfirmAsync("Устгах", $"\"{item.Record.Name}\"-г жагсаалтаас устгах уу? (Илгээлтийн түүх хэвээр үлдэнэ.)", "Устгах", "Болих"))
            return;
        _store.Delete(item.Record.Id);
        Refresh();
    }

    [RelayCommand]
    private async Task RescheduleAsync(ScheduleItem? item)
    {
        if (item is null || item.Record.Status == ScheduleStatus.Running) return;
        var pick = await _dialogs.PromptScheduleAsync(item.Record.Name, $"{item.Record.Recipients} харилцагч — шинэ цаг сонгоно уу.");
        // A dismissed prompt returns null and leaves the record untouched. Only the picked run
        // time is used.
        if (pick is not { } picked) return;
        _store.Reschedule(item.Record.Id, picked.RunAt);
        Refresh();
    }

    [RelayCommand]
    private async Task RunNowAsync(ScheduleItem? item)
    {
        if (item is null || item.Record.Status == ScheduleStatus.Running) return;
        // This check runs before the license and gateway checks, so a send already in progress
        // blocks the run even when those would pass.
        if (_campaigns.IsBusy)
        {
            _dialogs.Warning("Одоо илгээх", "Өөр илгээлт явагдаж байна.");
            return;
        }
        var gateway = _gateways.Current;
        // The simulation gateway skips the license check. The license is checked before readiness, so an
        // unlicensed user sees the license message first.
        if (gateway.Kind != Core.Gateways.GatewayKind.Simulation && !_license.IsLicensed)
        {
            await _dialogs.AlertAsync("Лиценз шаардлагатай", _license.Status.Message);
            return;
        }
        if (!gateway.IsReady)
        {
            // A null reason is shown as an empty message instead of failing.
            await _dialogs.AlertAsync("Gateway бэлэн биш", gateway.NotReadyReason ?? string.Empty);
            return;
        }
        if (!await _dialogs.ConfirmAsync("Одоо илгээх",
                $"\"{item.Record.Name}\" — {item.Record.Recipients} харилцагч руу одоо илгээх үү?", "Илгээх", "Болих"))
            return;
        // No Refresh follows this call. The list changes only through SchedulesChanged or a later
        // Refresh.
        await _scheduler.RunJobAsync(item.Record, gateway);
    }
}

/// <summary>
/// Wraps a ScheduleRecord for display. Every property is computed again on each read.
/// </summary>
public sealed record ScheduleItem(ScheduleRecord Record)
{
    public string StatusText => Record.Status switch
    {
        ScheduleStatus.Scheduled => "Товлогдсон",
        ScheduleStatus.Running => "Илгээж байна",
        ScheduleStatus.Completed => "Дууссан",
        ScheduleStatus.Failed => "Амжилтгүй",
        ScheduleStatus.Missed => "Алгасагдсан",
        ScheduleStatus.Cancelled => "Цуцлагдсан",
        _ => Record.Status.ToString()
    };

    public string When
    {
        get
        {
            // Measured against the local clock when the property is read, so the relative text
            // changes only when the binding reads it again.
            var diff = Record.RunAt - DateTimeOffset.Now;
            if (Record.Status == ScheduleStatus.Scheduled && diff > TimeSpan.Zero)
            {
                // Example: 1 day 3 h 20 min left takes the day branch with 1 and 3. 45 min takes
                // the minute branch. 30 s has Minutes 0, which is raised to 1.
                var rel = diff.TotalDays >= 1 ? $"{(int)diff.TotalDays} өдөр {diff.Hours} ц"
                        : diff.TotalHours >= 1 ? $"{(int)diff.TotalHours} ц {diff.Minutes} мин"
                        : $"{Math.Max(1, diff.Minutes)} мин";
                return $"{Record.RunAt:yyyy-MM-dd HH:mm} ({rel}-ийн дараа)";
            }
            // Past run times and records that are not Scheduled show only the absolute time.
            return Record.RunAt.ToString("yyyy-MM-dd HH:mm");
        }
    }

    public bool IsPending => Record.Status == ScheduleStatus.Scheduled;
    /// <summary>
    /// Failed, Missed and Cancelled are the retryable end states. Completed and Scheduled are excluded.
    /// </summary>
    public bool CanRetry => Record.Status is ScheduleStatus.Failed or ScheduleStatus.Missed or ScheduleStatus.Cancelled;
}
