/*
 * View model for an About screen. It shows the app version, the data folder, the machine code and
 * the license state, and it runs three flows: manual serial activation, update check and download
 * through UpdateService, and license purchase through LicenseApiClient. The purchase flow creates
 * an invoice, shows its QR code, then polls the payment every AutoCheckInterval on a dispatcher
 * timer until a serial arrives, the invoice expires or the user cancels. IsLicenseBusy is shared
 * by the three license API commands and the timer tick, so only one license call runs at a time.
 * _orderId and _autoCheck exist only while an invoice is shown.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Licensing;
using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.App.ViewModels;

public sealed partial class AboutViewModel : ObservableObject
{
    private readonly LicenseService _license;
    private readonly DialogService _dialogs;
    private readonly UpdateService _updates;
    private readonly LicenseApiClient _api;
    /// <summary>
    /// Created by ShowInvoice and stopped and set to null by ClearInvoice, so a timer exists only
    /// while an invoice is pending.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _autoCheck;
    /// <summary>
    /// Order of the shown invoice. While it is null, CheckPaymentCoreAsync returns without calling
    /// the server.
    /// </summary>
    private string? _orderId;

    /// <summary>Төлбөр автоматаар шалгагдах хугацааны зай.</summary>
    private static readonly TimeSpan AutoCheckInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Keeps the informational version up to the first '+', so "2.1.0+abc123" becomes "2.1.0". It
    /// falls back to "2.0" when the attribute is absent.
    /// </summary>
    public string Version { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "2.0";

    public string DataFolder { get; } = JsonSettingsStore.DefaultDirectory;

    public AboutViewModel(LicenseService license, DialogService dialogs, ISettingsStore settings, UpdateService updates, LicenseApiClient licenseApi)
    {
        _license = license;
        _api = licenseApi;
        _dialogs = dialogs;
        _updates = updates;
        // The text is chosen once, from whether the app was installed by the installer.
        // CheckUpdatesAsync shows this same text in a dialog when it is not installed.
        UpdateStatus = updates.IsInstalled
            ? "Шинэчлэл шалгаагүй байна."
            : "Суулгагчаар (Setup.exe) суулгаагүй тул автомат шинэчлэл идэвхгүй.";
        // The handler posts the status change to the UI dispatcher, so it works whichever thread
        // raises UpdateReady.
        updates.UpdateReady += (_, u) => Application.Current.Dispatcher.BeginInvoke(() =>
            UpdateStatus = $"{u.Version} хувилбар татагдсан — зүүн доорх \"Шинэчлэх\" товчийг дарна уу.");
        SerialKey = settings.Current.LicenseKey;
        // Refresh is async void and not awaited, so the constructor returns first and MachineCode
        // shows "…" until the read completes.
        Refresh();
    }

    [ObservableProperty] private string machineCode = "…";
    [ObservableProperty] private string serialKey = string.Empty;
    [ObservableProperty] private bool isLicensed;
    [ObservableProperty] private string licenseMessage = string.Empty;

    /// <summary>
    /// Reads the machine code and the license status on thread-pool threads, then assigns the
    /// properties after each await. An exception while reading the machine code becomes "Алдаа:
    /// message" in MachineCode instead of propagating.
    /// </summary>
    private async void Refresh()
    {
        MachineCode = await Task.Run(() => { try { return _license.MachineCode; } catch (Exception ex) { return $"Алдаа: {ex.Message}"; } });
        var status = await Task.Run(() => _license.Status);
        IsLicensed = status.IsValid;
        LicenseMessage = status.Message;
    }

    [ObservableProperty] private string updateStatus = string.Empty;
    /// <summary>
    /// Changing this flag re-evaluates CheckUpdatesCommand, which keeps a second check from
    /// starting while one is running.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(CheckUpdatesCommand))] private bool isCheckingUpdates;

    private bool CanCheckUpdates() => !IsCheckingUpdates;

    [RelayCommand(CanExecute = nameof(CanCheckUpdates))]
    private async Task CheckUpdatesAsync()
    {
        // Without the installer, no check is made and the user only sees the explanatory status.
        if (!_updates.IsInstalled)
        {
            _dialogs.Info("Шинэчлэл", UpdateStatus);
            return;
        }

        IsCheckingUpdates = true;
        try
        {
            UpdateStatus = "Шалгаж байна…";
            var update = await _updates.CheckAsync();
            if (update is null)
            {
                UpdateStatus = $"Хамгийн сүүлийн хувилбар ({Version}) суусан байна.";
                return;
            }

            // Progress callbacks are posted to the dispatcher, so a report of 42 shows "… 42%" in
            // UpdateStatus.
            await _updates.DownloadAsync(update, p => Application.Current.Dispatcher.BeginInvoke(() => UpdateStatus = $"{update.Version} хувилбарыг татаж байна… {p}%"));

            // The app restarts into the new version only when the user picks the confirm button.
            if (await _dialogs.ConfirmAsync("Шинэ хувилбар бэлэн", $"{update.Version} хувилбар татагдлаа. Одоо дахин эхлүүлж шинэчлэх үү?", "Шинэчлэх", "Дараа"))
                _updates.ApplyAndRestart();
        }
        catch (Exception ex)
        {
            // Failures from checking, downloading or confirming all end here as status text. The
            // finally block then re-enables the command.
            UpdateStatus = $"Шинэчлэл шалгаж чадсангүй: {ex.Message}";
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Activation runs off the UI thread. Its status drives both the bound properties and
        // whether a success or an error dialog appears.
        var status = await Task.Run(() => _license.Activate(SerialKey));
        IsLicensed = status.IsValid;
        LicenseMessage = status.Message;

        if (status.IsValid) _dialogs.Success("Лиценз идэвхжлээ", status.Message);
        else _dialogs.Error("Идэвхжүүлж чадсангүй", status.Message);
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        // The copied machine code is what the user sends to obtain a serial.
        Clipboard.SetText(MachineCode);
        _dialogs.Info("Хуулагдлаа", "Компьютерийн кодыг Zenveza-д илгээж serial авна уу.");
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        // Creates the folder if missing, so the shell always has an existing path to open.
        Directory.CreateDirectory(DataFolder);
        Process.Start(new ProcessStartInfo(DataFolder) { UseShellExecute = true });
    }

    // ---------- Лиценз худалдаж авах ----------

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(StartPurchaseCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckPaymentCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreLicenseCommand))]
    private bool isLicenseBusy;

    /// <summary>
    /// True from ShowInvoice until ClearInvoice. The timer tick checks it before polling.
    /// </summary>
    [ObservableProperty] private bool hasInvoice;
    [ObservableProperty] private ImageSource? invoiceQr;
    [ObservableProperty] private string? invoiceTitle = string.Empty;
    [ObservableProperty] private string? invoiceDetails = string.Empty;
    [ObservableProperty] private string? invoiceShortUrl;
    [ObservableProperty] private string? purchaseStatus;

    private LicenseApiClient LicenseApi => _api;

    private bool CanUseLicenseApi() => !IsLicenseBusy;

    /// <summary>
    /// The license API identifies this computer by the machine code parsed as an int under the
    /// invariant culture.
    /// </summary>
    private int PcId => int.Parse(_license.MachineCode, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// There are three outcomes. A serial already bought for this PcId is activated directly, an
    /// invoice with an order id is shown, and anything else only sets a retry message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseLicenseApi))]
    private async Task StartPurchaseAsync() => await RunLicenseCallAsync(async () =>
    {
        PurchaseStatus = "Нэхэмжлэх үүсгэж байна…";
        var response = await LicenseApi.CreateInvoiceAsync(PcId, Version);

        if (response.HasSerial)
        {
            // Ижил компьютерт өмнө худалдаж авсан бол нэхэмжлэхгүй, шууд тарж өгнө.
            Activate(response.SerialKey!, "Энэ компьютерт өмнө нь худалдаж авсан лиценз сэргээгдлээ.");
        }
        else if (response.IsInvoice && !string.IsNullOrEmpty(response.OrderId))
        {
            ShowInvoice(response);
        }
        else
        {
            PurchaseStatus = "Серверээс нэхэмжлэх ирсэнгүй. Дахин оролдоно уу.";
        }
    });

    /// <summary>
    /// The button path. The timer calls the core method with userInitiated false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseLicenseApi))]
    private Task CheckPaymentAsync() => CheckPaymentCoreAsync(userInitiated: true);

    /// <summary>
    /// userInitiated selects the status wording and sets quiet to its opposite, so background polls
    /// record errors in PurchaseStatus without popping dialogs.
    /// </summary>
    private async Task CheckPaymentCoreAsync(bool userInitiated)
    {
        if (_orderId is null) return;

        await RunLicenseCallAsync(async () =>
        {
            if (userInitiated) PurchaseStatus = "Төлбөр шалгаж байна…";
            var response = await LicenseApi.CheckAsync(PcId, _orderId);

            if (response.HasSerial)
            {
                Activate(response.SerialKey!, "Төлбөр баталгаажлаа. Лиценз идэвхжлээ — баярлалаа!");
            }
            else if (response.IsExpired)
            {
                // An expired invoice is cleared, which also stops the timer, so polling ends until
                // a new purchase starts.
                ClearInvoice();
                PurchaseStatus = "Нэхэмжлэхийн хугацаа дууссан. \"Лиценз худалдаж авах\" дарж шинээр үүсгэнэ үү.";
            }
            else
            {
                // The automatic wording embeds the interval. With 10 seconds it reads "… 10 сек
                // тутам шалгана)".
                PurchaseStatus = userInitiated
                    ? "Төлбөр хараахан орж ирээгүй байна. Банкны аппаар төлсний дараа дахин шалгана уу."
                    : $"Төлбөр хүлээж байна… (автоматаар {AutoCheckInterval.TotalSeconds:0} сек тутам шалгана)";
            }
        }, quiet: !userInitiated);
    }

    /// <summary>
    /// Looks up an existing license by PcId alone, with no invoice or order id needed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseLicenseApi))]
    private async Task RestoreLicenseAsync() => await RunLicenseCallAsync(async () =>
    {
        PurchaseStatus = "Лиценз хайж байна…";
        var response = await LicenseApi.GetStatusAsync(PcId);

        if (response.HasSerial)
            Activate(response.SerialKey!, "Энэ компьютерт олгосон лиценз сэргээгдлээ.");
        else
            PurchaseStatus = "Энэ компьютерийн кодоор идэвхтэй лиценз олдсонгүй.";
    });

    [RelayCommand]
    private void CancelPurchase()
    {
        // Clearing the invoice stops polling, and a null PurchaseStatus removes the status line.
        ClearInvoice();
        PurchaseStatus = null;
    }

    [RelayCommand]
    private void CopyPaymentLink()
    {
        // No link is copied when the invoice came without a short URL.
        if (string.IsNullOrEmpty(InvoiceShortUrl)) return;
        Clipboard.SetText(InvoiceShortUrl);
        _dialogs.Info("Хуулагдлаа", "Төлбөрийн холбоосыг утас руугаа илгээж банкны аппаар нээж болно.");
    }

    /// <summary>
    /// Setting IsLicenseBusy disables StartPurchase, CheckPayment and RestoreLicense, and makes
    /// timer ticks skip. LicenseApiException messages are shown as they are, while other exceptions
    /// get an "Алдаа:" prefix. When quiet is true, the dialog is skipped but the status text is
    /// still set.
    /// </summary>
    private async Task RunLicenseCallAsync(Func<Task> call, bool quiet = false)
    {
        IsLicenseBusy = true;
        try
        {
            await call();
        }
        catch (LicenseApiException ex)
        {
            PurchaseStatus = ex.Message;
            if (!quiet) _dialogs.Error("Лицензийн сервер", ex.Message);
        }
        catch (Exception ex)
        {
            PurchaseStatus = $"Алдаа: {ex.Message}";
            if (!quiet) _dialogs.Error("Лиценз", ex.Message);
        }
        finally
        {
            IsLicenseBusy = false;
        }
    }

    /// <summary>
    /// Fills the invoice panel from the response and starts automatic payment polling.
    /// </summary>
    private void ShowInvoice(LicenseApiResponse response)
    {
        _orderId = response.OrderId;
        InvoiceQr = DecodePng(response.QrImage);
        // Amount 150000 with Currency null or "MNT" gives "150,000 ₮". With "USD" it gives
        // "150,000 USD". Without an amount the title is "Төлбөр".
        InvoiceTitle = response.Amount.HasValue
            ? $"{response.Amount.Value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)} {(response.Currency is null or "MNT" ? "₮" : response.Currency)}"
            : "Төлбөр";

        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(response.Description)) lines.Add(response.Description);
        if (response.LicenseDays is { } days) lines.Add($"Лицензийн хугацаа: {days} хоног");
        // The invoice expiry is shown in local time. Missing optional fields simply add no line.
        if (response.ExpiresAt is { } until) lines.Add($"Нэхэмжлэх хүчинтэй: {until.LocalDateTime:yyyy-MM-dd HH:mm} хүртэл");
        InvoiceDetails = string.Join(Environment.NewLine, lines);
        InvoiceShortUrl = response.ShortUrl;

        HasInvoice = true;
        PurchaseStatus = "Банкны аппаараа QR кодыг уншуулж төлнө үү. Төлсний дараа \"Төлбөр шалгах\" дарна уу.";

        // Төлбөрийг өөрөө шалгадаг болгоно — төлбөр батлагдмагц програм өөрөө лиценз тарна.
        _autoCheck?.Stop();
        // The previous timer is stopped before being replaced, so a second invoice does not leave
        // an older timer ticking.
        _autoCheck = new System.Windows.Threading.DispatcherTimer { Interval = AutoCheckInterval };
        _autoCheck.Tick += async (_, _) =>
        {
            // A tick is skipped if the invoice was cleared or another license call is running, so
            // polls never overlap a user-started call.
            if (!HasInvoice || IsLicenseBusy) return;
            await CheckPaymentCoreAsync(userInitiated: false);
        };
        _autoCheck.Start();
    }

    private void ClearInvoice()
    {
        // Stopping and dropping the timer, together with the null order id, ends all polling for
        // the cleared invoice.
        _autoCheck?.Stop();
        _autoCheck = null;
        _orderId = null;
        HasInvoice = false;
        InvoiceQr = null;
        InvoiceShortUrl = null;
    }

    /// <summary>
    /// Серверээс ирсэн serial-ыг энэ машин дээр баталгаажуулж идэвхжүүлнэ.
    /// Баталгаажуулалт бүтэлгүйтвэл харилцагчид алдаа ил харагдуулна.
    /// </summary>
    private void Activate(string serial, string successMessage)
    {
        // Unlike ActivateAsync, this runs synchronously on the calling thread inside the
        // RunLicenseCallAsync callback.
        var status = _license.Activate(serial);
        IsLicensed = status.IsValid;
        LicenseMessage = status.Message;

        if (status.IsValid)
        {
            // Storing the serial in SerialKey shows the activated key in the manual-entry field.
            // Clearing the invoice stops polling.
            SerialKey = serial;
            ClearInvoice();
            PurchaseStatus = null;
            _dialogs.Success("Лиценз идэвхжлээ", $"{successMessage} {status.Message}");
        }
        else
        {
            // The rejected serial is included in the message so the user can quote it when asking
            // for help.
            PurchaseStatus = $"Серверээс ирсэн serial энэ програм дээр хүчингүй байна ({status.Message}). Serial: {serial}. Zenveza-тай холбогдоно уу.";
            _dialogs.Error("Лиценз идэвхжсэнгүй", PurchaseStatus);
        }
    }

    /// <summary>
    /// Accepts plain base64 or a data URL such as "data:image/png;base64,&lt;payload&gt;", decoding
    /// only the text after the first comma in the latter case. Any decode or image error returns
    /// null, so the invoice still shows, only without a QR image.
    /// </summary>
    private static ImageSource? DecodePng(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            var comma = base64.IndexOf(',');
            var data = base64.StartsWith("data:", StringComparison.Ordinal) && comma > 0
                ? base64[(comma + 1)..]
                : base64;
            var bytes = Convert.FromBase64String(data);

            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // MemoryStream afterwards. Freeze makes it immutable and usable from any thread.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
