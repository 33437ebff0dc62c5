/*
 * Drives the title bar: it shows the current gateway's name, readiness and status text, shows the
 * version of a pending update, and keeps a dark-theme toggle in step with the settings page's
 * Theme in both directions. Events from the update service, the modem and saved settings are
 * passed to the WPF dispatcher with BeginInvoke before any bound property changes. The
 * _syncingTheme flag tells a toggle change pushed from settings apart from one the user made, so
 * only the user's changes are written back.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Set true when closing is confirmed, so Closing doesn't cancel in a loop.</summary>
    public bool CloseConfirmed { get; set; }

    [ObservableProperty] private string _gatewayName = string.Empty;
    [ObservableProperty] private string _gatewayStatus = string.Empty;
    [ObservableProperty] private bool _isGatewayReady;

    /// <summary>Shown in the sidebar when an update is available.</summary>
    [ObservableProperty] private string _updateVersion = string.Empty;

    /// <summary>Bound by the custom-titlebar theme toggle.</summary>
    [ObservableProperty] private bool _isDarkTheme;
    /// <summary>
    /// Stays true only while SyncThemeToggle runs. Without it, a System theme would be replaced by
    /// Dark or Light as soon as the toggle was filled in.
    /// </summary>
    private bool _syncingTheme;

    private readonly GatewayProvider _gateways;
    private readonly UpdateService _updates;
    private readonly SettingsViewModel _settingsPage;

    public MainWindowViewModel(GatewayProvider gateways, ModemService modem, ISettingsStore settings,
        UpdateService updates, SettingsViewModel settingsPage)
    {
        _settingsPage = settingsPage;
        // _settingsPage must be assigned before this call, because SyncThemeToggle reads it.
        SyncThemeToggle();
        settingsPage.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.Theme))
                SyncThemeToggle();
        };
        _gateways = gateways;
        _updates = updates;
        // Bound properties and Refresh are updated through the dispatcher, not on whatever thread
        // raised the event.
        updates.UpdateReady += (_, u) => Application.Current.Dispatcher.BeginInvoke(() => UpdateVersion = u.Version);
        modem.ConnectionChanged += (_, _) => Application.Current.Dispatcher.BeginInvoke(Refresh);
        settings.Saved += (_, _) => Application.Current.Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    [RelayCommand]
    private void RestartToUpdate() => _updates.ApplyAndRestart();

    /// <summary>Read-only gateway indicator in the title bar.</summary>
    public void Refresh()
    {
        var gw = _gateways.Current;
        GatewayName = gw.DisplayName;
        IsGatewayReady = gw.IsReady;
        // Kind is consulted only when the gateway is not ready. Any kind other than Modem or
        // Vonage gets the default text.
        GatewayStatus = gw.IsReady ? "Илгээхэд бэлэн" : gw.Kind switch
        {
            Core.Gateways.GatewayKind.Modem => "Холбогдоогүй",
            Core.Gateways.GatewayKind.Vonage => "Тохиргоо дутуу",
            _ => "Бэлэн биш"
        };
    }

    private void SyncThemeToggle()
    {
        _syncingTheme = true;
        // Example: Theme System with the OS in dark mode gives true, and Light gives false
        // whatever the OS uses.
        IsDarkTheme = _settingsPage.Theme == AppTheme.Dark ||
                      (_settingsPage.Theme == AppTheme.System &&
                       Wpf.Ui.Appearance.ApplicationThemeManager.GetSystemTheme() == Wpf.Ui.Appearance.SystemTheme.Dark);
        _syncingTheme = false;
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        if (_syncingTheme) return;
        // The toggle can only choose Dark or Light, so flipping it replaces a System setting with
        // an explicit theme.
        _settingsPage.Theme = value ? AppTheme.Dark : AppTheme.Light;
    }
}
