/*
 * Backs the device tab, which lists serial ports, connects to and disconnects from the modem
 * through the modem service, and reads the modem's info. Baud rate, timeout and auto-connect are
 * seeded from the settings store in the constructor. The port, baud rate and timeout are written
 * back only after a successful connect, while auto-connect is also saved on each toggle. The
 * service's ConnectionChanged event is marshalled onto the dispatcher so IsConnected follows the
 * service. TryAutoConnectAsync reuses the saved port without dialogs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>«Төхөөрөмж» — модем холболт, төлөв, үндсэн тохиргоо.</summary>
public sealed partial class DeviceViewModel : ObservableObject
{
    private readonly ModemService _modem;
    private readonly ISettingsStore _settings;
    private readonly DialogService _dialogs;

    /// <summary>
    /// Serial speeds offered for selection, from 9600 to 921600.
    /// </summary>
    public static IReadOnlyList<int> BaudRates { get; } =
        new[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };

    public ObservableCollection<SerialPortInfo> Ports { get; } = new();

    /// <summary>
    /// Changing the port re-evaluates ConnectCommand, because CanConnect needs a non-null port.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    public partial SerialPortInfo? SelectedPort { get; set; }

    [ObservableProperty] public partial int BaudRate { get; set; }
    [ObservableProperty] public partial int TimeoutMs { get; set; }

    [ObservableProperty]
    public partial bool AutoConnect { get; set; }

    /// <summary>
    /// Enables or disables the connect, disconnect and refresh-info commands whenever the link
    /// state flips.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand), nameof(DisconnectCommand), nameof(RefreshInfoCommand))]
    public partial bool IsConnected { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial ModemInfo? Info { get; set; }

    /// <summary>
    /// Read from the current settings each time, but the view is told to re-read it only in
    /// OnNavigatedTo.
    /// </summary>
    public bool IsModemGatewaySelected => _settings.Current.Gateway == GatewayKind.Modem;

    public DeviceViewModel(ModemService modem, ISettingsStore settings, DialogService dialogs)
    {
        _modem = modem;
        _settings = settings;
        _dialogs = dialogs;
        BaudRate = settings.Current.Modem.BaudRate;
        TimeoutMs = settings.Current.Modem.TimeoutMs;
        AutoConnect = settings.Current.Modem.AutoConnect;

        // The update is queued on the WPF dispatcher so bound properties change on the UI thread
        // whichever thread raises the event. Losing the link also clears stale modem info.
        modem.ConnectionChanged += (_, _) =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                IsConnected = modem.IsConnected;
                if (!IsConnected) Info = null;
            });

        // Fills Ports and picks the saved port, or else the first one, before the view binds.
        RefreshPorts();
    }

    /// <summary>
    /// Persists the toggle at once, without connecting, so TryAutoConnectAsync sees it even if no
    /// connect follows.
    /// </summary>
    partial void OnAutoConnectChanged(bool value)
    {
        _settings.Current.Modem.AutoConnect = value;
        _settings.Save();
    }

    /// <summary>Сонгогдсон gateway өөрчлөгдөхөд Холболт/Төлөв табуудын харагдах байдлыг шинэчлэнэ.</summary>
    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(IsModemGatewaySelected));
        // Resyncs IsConnected with the service's current state.
        IsConnected = _modem.IsConnected;
    }

    /// <summary>Аппликешн ачаалахад автоматаар холбогдох оролдлого (AutoConnect хэрэв идэвхтэй бол).</summary>
    public async Task TryAutoConnectAsync()
    {
        var settings = _settings.Current.Modem;
        // Does nothing when auto-connect is off, no port was ever saved, or another gateway is
        // active.
        if (!settings.AutoConnect || string.IsNullOrEmpty(settings.PortName)
            || _settings.Current.Gateway != GatewayKind.Modem) return;

        // If the saved port is not among the detected ports, the selection becomes null and
        // nothing connects.
        SelectedPort = Ports.FirstOrDefault(p => p.PortName == settings.PortName);
        if (SelectedPort is null) return;

        await ConnectAsync(silent: true);
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        // The name is captured before Clear empties the list. For example, with COM3 selected and
        // COM1 and COM3 found again, COM3 is reselected; if COM3 vanished, COM1 is chosen.
        var current = SelectedPort?.PortName ?? _settings.Current.Modem.PortName;
        Ports.Clear();
        foreach (var p in ModemService.GetPorts()) Ports.Add(p);
        SelectedPort = Ports.FirstOrDefault(p => p.PortName == current) ?? Ports.FirstOrDefault();
    }

    private bool CanConnect() => SelectedPort is not null && !IsBusy;

    /// <summary>
    /// This is the dialog-showing path, while auto-connect calls the overload directly with silent
    /// set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConnect))]
    private Task ConnectAsync() => ConnectAsync(silent: false);

    private async Task ConnectAsync(bool silent)
    {
        if (SelectedPort is null) return;
        IsBusy = true;
        try
        {
            // Settings are saved only after this call returns without throwing, so a failed
            // attempt leaves the last stored port and speed in place.
            await _modem.ConnectAsync(SelectedPort.PortName, BaudRate, TimeoutMs);
            IsConnected = true;
            _settings.Current.Modem.PortName = SelectedPort.PortName;
            _settings.Current.Modem.BaudRate = BaudRate;
            _settings.Current.Modem.TimeoutMs = TimeoutMs;
            _settings.Current.Modem.AutoConnect = AutoConnect;
            _settings.Save();
            // Info is loaded before the success dialog because its text reads manufacturer and
            // model. If loading fails, the names print empty when Info is null.
            await LoadInfoAsync();
            if (!silent)
                _dialogs.Success("Холбогдлоо", $"{SelectedPort.PortName} — {Info?.Manufacturer} {Info?.Model}");
        }
        catch (Exception ex)
        {
            // Any exception marks the view disconnected, and in silent mode no message is shown.
            IsConnected = false;
            if (!silent)
                // await + модал — гүйцэтгэлийн ард зөвхөн харагдахь жижиг тэмдэг гардаггүй, OK дарах хүртэл хүлээнэ.
                await _dialogs.AlertAsync("Холбогдож чадсангүй",
                    ex.Message + "\n\nЗөвлөмж:\n" +
                    "• Модемын бусад програмыг (Mobile Partner г.м.) хаана уу.\n" +
                    "• Өөр COM порт эсвэл baud rate сонгож үзнэ үү.\n" +
                    "• \"Port closed\" гэж гарвал модемыг салгаж залгана уу.");
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// CanExecute names the IsConnected property, whose notify attribute refreshes this command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task DisconnectAsync()
    {
        await _modem.DisconnectAsync();
        IsConnected = false;
        Info = null;
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task RefreshInfoAsync() => await LoadInfoAsync();

    /// <summary>
    /// Errors become a warning and are not rethrown, so ConnectAsync carries on. This warning
    /// appears even during a silent auto-connect.
    /// </summary>
    private async Task LoadInfoAsync()
    {
        try
        {
            Info = await _modem.GetInfoAsync();
        }
        catch (Exception ex)
        {
            _dialogs.Warning("Төхөөрөмжийн мэдээлэл", ex.Message);
        }
    }

    /// <summary>
    /// Shell execution is used so the .msc console opens through its file association rather than
    /// as an executable.
    /// </summary>
    [RelayCommand]
    private static void OpenDeviceManager()
        => Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true });
}
