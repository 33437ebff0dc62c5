/*
 * Loads the stored settings into bindable properties once, in the constructor, and then saves
 * after every later property change. Each change runs Apply, which trims and clamps the values,
 * copies them all into the store's current settings object and saves it. Changes to Theme and
 * StartWithWindows also act at once. The Vonage secret is unprotected on load and protected again
 * on each save. A command sends a test SMS to the monitor number through the current gateway, and
 * TemplateColumn is a separate bindable column description.
 */
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Sending;
using Zenveza.Sms.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>Тохиргоо дэлгэц. Утга өөрчлөгдөх бүрт автоматаар хадгална.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsStore _store;
    private readonly ISecretProtector _protector;
    private readonly AppThemeService _theme;
    private readonly DialogService _dialogs;
    private readonly GatewayProvider _gateways;
    /// <summary>
    /// Stops auto-saving while the constructor assigns properties one by one; without it, each
    /// assignment would save a half-filled settings object over the stored values.
    /// </summary>
    private bool _loading = true;

    public SettingsViewModel(ISettingsStore store, ISecretProtector protector,
        AppThemeService theme, DialogService dialogs, GatewayProvider gateways)
    {
        _store = store;
        _protector = protector;
        _theme = theme;
        _dialogs = dialogs;
        _gateways = gateways;

        var s = store.Current;
        Gateway = s.Gateway;
        // A stored delay below 2 is shown as 2, the same lower bound that Apply clamps to, so a
        // stored 0 appears as 2.
        DelaySeconds = Math.Max(s.DelaySeconds, 2);
        Transliterate = s.Transliterate;
        SplitLongMessages = s.LongMessages == LongMessageMode.SeparateMessages;
        Shuffle = s.Shuffle;
        MonitorNumber = s.MonitorNumber;
        MonitorStart = s.MonitorCheckpoints.HasFlag(MonitorCheckpoints.Start);
        MonitorQuarter = s.MonitorCheckpoints.HasFlag(MonitorCheckpoints.Quarter);
        MonitorHalf = s.MonitorCheckpoints.HasFlag(MonitorCheckpoints.Half);
        MonitorThreeQuarters = s.MonitorCheckpoints.HasFlag(MonitorCheckpoints.ThreeQuarters);
        MonitorFinish = s.MonitorCheckpoints.HasFlag(MonitorCheckpoints.Finish);
        VonageKey = s.Vonage.ApiKey;
        // The secret is kept in readable form only in this property; the store holds the protected
        // form.
        VonageSecret = protector.Unprotect(s.Vonage.ApiSecretProtected);
        VonageFrom = s.Vonage.From;
        VonagePostPaid = s.Vonage.IsPostPaid;
        VonageMinimumBalance = s.Vonage.MinimumBalance;
        Theme = s.Theme;
        // Read from the current Windows startup state, not from the stored StartWithWindows flag.
        StartWithWindows = WindowsStartup.IsEnabled;
        AutoCheckUpdates = s.AutoCheckUpdates;
        HistoryRetentionDays = s.HistoryRetentionDays;
        _loading = false;
    }

    [ObservableProperty] private GatewayKind gateway;
    [ObservableProperty] private int delaySeconds;
    [ObservableProperty] private bool transliterate;
    [ObservableProperty] private bool splitLongMessages;
    [ObservableProperty] private bool shuffle;
    [ObservableProperty] private string monitorNumber = string.Empty;
    [ObservableProperty] private bool monitorStart;
    [ObservableProperty] private bool monitorQuarter;
    [ObservableProperty] private bool monitorHalf;
    [ObservableProperty] private bool monitorThreeQuarters;
    [ObservableProperty] private bool monitorFinish;
    [ObservableProperty] private string vonageKey = string.Empty;
    [ObservableProperty] private string vonageSecret = string.Empty;
    [ObservableProperty] private string vonageFrom = string.Empty;
    [ObservableProperty] private bool vonagePostPaid;
    [ObservableProperty] private decimal vonageMinimumBalance;
    [ObservableProperty] private AppTheme theme;
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private bool autoCheckUpdates;
    [ObservableProperty] private int historyRetentionDays;

    /// <summary>
    /// Derived from Gateway, so its change notice is raised by hand in OnPropertyChanged.
    /// </summary>
    public bool IsVonage => Gateway == GatewayKind.Vonage;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Calling base directly skips this override, so the IsVonage notice does not run Apply a
        // second time.
        if (e.PropertyName == nameof(Gateway))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsVonage)));
        if (_loading || e.PropertyName == nameof(IsVonage)) return;
        // Saves the whole settings object on every change, not only the property that changed.
        Apply();

        // Runs after Apply, so the new Theme is already saved when the theme service is called.
        if (e.PropertyName == nameof(Theme)) _theme.Apply(null);
        if (e.PropertyName == nameof(StartWithWindows))
        {
            // A failure is shown in an error dialog instead of being thrown, and Apply has already
            // saved the new flag.
            try { WindowsStartup.Set(StartWithWindows); }
            catch (Exception ex) { _dialogs.Error("Windows эхлэл", ex.Message); }
        }
    }

    private void Apply()
    {
        var s = _store.Current;
        s.Gateway = Gateway;
        // The property itself keeps its value: 5000 is saved as 3600 and 1 as 2.
        s.DelaySeconds = Math.Clamp(DelaySeconds, 2, 3600);
        s.Transliterate = Transliterate;
        s.LongMessages = SplitLongMessages ? LongMessageMode.SeparateMessages : LongMessageMode.Concatenated;
        s.Shuffle = Shuffle;
        s.MonitorNumber = MonitorNumber.Trim();
        // Each ticked box adds its flag, so ticking only Start and Half saves Start | Half.
        s.MonitorCheckpoints =
              (MonitorStart ? MonitorCheckpoints.Start : MonitorCheckpoints.None)
            | (MonitorQuarter ? MonitorCheckpoints.Quarter : MonitorCheckpoints.None)
            | (MonitorHalf ? MonitorCheckpoints.Half : MonitorCheckpoints.None)
            | (MonitorThreeQuarters ? MonitorCheckpoints.ThreeQuarters : MonitorCheckpoints.None)
            | (MonitorFinish ? MonitorCheckpoints.Finish : MonitorCheckpoints.None);

        s.Vonage.ApiKey = VonageKey.Trim();
        // The secret is protected again on every save, even when it has not changed.
        s.Vonage.ApiSecretProtected = _protector.Protect(VonageSecret.Trim());
        s.Vonage.From = VonageFrom.Trim();
        s.Vonage.IsPostPaid = VonagePostPaid;
        s.Vonage.MinimumBalance = VonageMinimumBalance;
        s.Theme = Theme;
        s.StartWithWindows = StartWithWindows;
        s.AutoCheckUpdates = AutoCheckUpdates;
        // A negative retention is saved as 0.
        s.HistoryRetentionDays = Math.Max(0, HistoryRetentionDays);
        _store.Save();
    }

    [RelayCommand]
    private async Task TestVonageAsync()
    {
        // Tests the gateway held by the provider, not the key typed on this screen, and stops
        // unless it is a VonageGateway.
        if (_gateways.Current is not VonageGateway vonage)
        {
            _dialogs.Warning("Vonage", "Илгээх аргаар Vonage-ийг сонгоно уу.");
            return;
        }
        // A null result means the monitor number could not be normalized, so nothing is sent.
        var target = PhoneNumber.Normalize(MonitorNumber);
        if (target is null)
        {
            _dialogs.Warning("Vonage", "Туршихын тулд \"Хяналтын дугаар\"-аа оруулна уу.");
            return;
        }
        // The send cannot be cancelled, so the command waits until the gateway returns.
        var result = await vonage.SendAsync(target, "ObnoMex: Vonage tohirgoo amjilttai.", CancellationToken.None);
        // On success, shows the gateway's Info or a default text; on failure, waits for an alert
        // with the Error or a fallback text.
        if (result.Success) _dialogs.Success("Vonage ажиллаж байна", result.Info ?? "Туршилтын SMS илгээгдлээ.");
        else await _dialogs.AlertAsync("Vonage алдаа", result.Error ?? "Тодорхойгүй алдаа");
    }
}

/// <summary>Excel-ийн нэг багана ба түүнд өгсөн үүрэг.</summary>
public sealed partial class TemplateColumn : ObservableObject
{
    /// <summary>
    /// A new column starts as column A with an empty header and the Ignore role.
    /// </summary>
    [ObservableProperty] private string letter = "A";
    [ObservableProperty] private string header = string.Empty;
    [ObservableProperty] private ColumnRole role = ColumnRole.Ignore;
}
