/*
 * Lists stored send campaigns matching phone and date filters, shows the chosen campaign's
 * messages, and lets the user export or delete it. Refresh reloads the campaigns and stats and
 * then reselects a campaign, and the selection change in turn loads its messages. Date changes and
 * store change events refresh at once. The phone text applies only on Search, and the failed-only
 * switch just refilters messages.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Zenveza.Sms.App.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly HistoryStore _history;
    private readonly DialogService _dialogs;

    public ObservableCollection<CampaignItem> Campaigns { get; } = [];
    public ObservableCollection<MessageRecord> Messages { get; } = [];

    [ObservableProperty] private CampaignItem? _selectedCampaign;
    [ObservableProperty] private string _phoneFilter = string.Empty;
    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;
    [ObservableProperty] private bool _onlyFailed;
    [ObservableProperty] private HistoryStats _stats = default!;
    [ObservableProperty] private bool _isEmpty;

    public HistoryViewModel(HistoryStore history, CampaignService campaigns, DialogService dialogs)
    {
        _history = history;
        _dialogs = dialogs;
        // BeginInvoke queues Refresh on the WPF dispatcher instead of running it on the raising
        // thread, because the bound collections belong to the UI.
        campaigns.HistoryChanged += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(Refresh);
    }

    [RelayCommand]
    public void Refresh()
    {
        // The id is kept before clearing so the same campaign can be found again among the freshly
        // built items.
        var selectedId = SelectedCampaign?.Record.Id;
        Campaigns.Clear();
        var phone = PhoneFilter.Trim();
        // An empty phone becomes null. Dates cover whole days, with the end at the next midnight,
        // so To = 5 March reaches 6 March 00:00. At most 500 campaigns are loaded.
        foreach (var campaign in _history.ListCampaigns(
                     phone: phone.Length == 0 ? null : phone,
                     from: FromDate is { } f ? new DateTimeOffset(f.Date) : null,
                     to: ToDate is { } t ? new DateTimeOffset(t.Date.AddDays(1)) : null,
                     take: 500))
            Campaigns.Add(new CampaignItem(campaign));

        Stats = _history.GetStats();
        IsEmpty = Campaigns.Count == 0;
        // Assigning the selection runs LoadMessages through OnSelectedCampaignChanged when the
        // value differs. If the old campaign is gone, the first campaign is selected, or none.
        SelectedCampaign = Campaigns.FirstOrDefault(c => c.Record.Id == selectedId) ?? Campaigns.FirstOrDefault();
    }

    [RelayCommand]
    private void Search() => Refresh();

    partial void OnSelectedCampaignChanged(CampaignItem? value) => LoadMessages();
    partial void OnFromDateChanged(DateTime? value) => Refresh();
    partial void OnToDateChanged(DateTime? value) => Refresh();
    /// <summary>
    /// Failed-only filtering needs no store query, so it only rebuilds Messages.
    /// </summary>
    partial void OnOnlyFailedChanged(bool value) => LoadMessages();

    private void LoadMessages()
    {
        Messages.Clear();
        if (SelectedCampaign is null) return;
        var phone = PhoneFilter.Trim();
        foreach (var message in _history.GetMessages(SelectedCampaign.Record.Id))
        {
            if (OnlyFailed && message.Success) continue;
            // The phone filter is a case-sensitive substring match, so "99" keeps every number
            // containing it.
            if (phone.Length > 0 && !message.Phone.Contains(phone, StringComparison.Ordinal)) continue;
            Messages.Add(message);
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (SelectedCampaign is null) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = $"SMS-түүх-{SelectedCampaign.Record.StartedAt:yyyyMMdd-HHmm}.xlsx"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var campaign = SelectedCampaign.Record;
            // The campaign is captured before the background call. The export writes all of its
            // messages, ignoring the on-screen filters.
            await Task.Run(() => HistoryExporter.Export(dialog.FileName, campaign, _history.GetMessages(campaign.Id)));
            // Shell execute opens the saved file with whatever program the system associates with
            // it.
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync("Экспорт амжилтгүй", ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        var item = SelectedCampaign;
        // A campaign that is still running cannot be deleted.
        if (item is null || item.Record.IsRunning) return;
        if (!await _dialogs.ConfirmAsync("Түүх устгах",
                $"{item.Record.StartedAt:yyyy-MM-dd HH:mm}-ийн илгээлтийн ({item.Record.SmsCount} SMS) түүхийг устгах уу?",
                "Устгах", "Болих")) return;
        _history.DeleteCampaign(item.Record.Id);
        Refresh();
    }
}
