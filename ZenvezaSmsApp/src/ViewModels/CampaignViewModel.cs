/*
 * Drives the main campaign screen: it holds the contact list, renders a live preview of the
 * message template, and runs, pauses, stops and schedules sends. Contacts come in by file import
 * (through ImportViewModel and ImportWindow) or by pasted numbers, and every change to the
 * collection recomputes the status counters. Sending checks the gateway and trial limits, builds a
 * plan with CampaignPlanner, asks the user to confirm, then hands the plan to CampaignService with
 * a progress reporter and a pause controller. Mappings set which columns become placeholders. The
 * IsSending flag decides which commands are enabled.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Data;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Data;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Messaging;
using Zenveza.Sms.Core.Sending;
using Zenveza.Sms.Core.Settings;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.App.Views;
using Zenveza.Sms.App.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>
/// The main working screen: contact list, message composer with live
/// preview, and the campaign progress/controls.
/// </summary>
public sealed partial class CampaignViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly GatewayProvider _gateways;
    private readonly CampaignService _campaigns;
    private readonly ScheduleStore _schedules;
    private readonly SchedulerService _scheduler;
    private readonly DialogService _dialogs;
    private readonly LicenseService _license;
    private readonly IServiceProvider _services;
    private readonly ILogger<CampaignViewModel> _logger;

    /// <summary>
    /// Both exist only while a campaign is running. SendCoreAsync creates them just before the run
    /// and nulls them in its finally block, so Pause, Stop and close handling must tolerate null.
    /// </summary>
    private CancellationTokenSource? _cts;
    private PauseController? _pause;

    public CampaignViewModel(
        ISettingsStore settings,
        GatewayProvider gateways,
        CampaignService campaigns,
        ScheduleStore schedules,
        SchedulerService scheduler,
        DialogService dialogs,
        LicenseService license,
        IServiceProvider services,
        ILogger<CampaignViewModel> logger)
    {
        _settings = settings;
        _gateways = gateways;
        _campaigns = campaigns;
        _schedules = schedules;
        _scheduler = scheduler;
        _dialogs = dialogs;
        _license = license;
        _services = services;
        _logger = logger;

        // The default view wraps Contacts, so filtering here never changes the underlying
        // collection. Any add, remove or clear recomputes the counters through RefreshStats.
        ContactsView = CollectionViewSource.GetDefaultView(Contacts);
        ContactsView.Filter = FilterContact;
        Contacts.CollectionChanged += (_, _) => RefreshStats();

        // The save notification is posted to the UI dispatcher, so the preview can be rebuilt even
        // if Saved is raised off the UI thread.
        settings.Saved += (_, _) => _ = Application.Current.Dispatcher.BeginInvoke(UpdatePreview);

        // A stored template that is blank or whitespace falls back to a built-in sample that uses
        // bracketed placeholders.
        Template = string.IsNullOrWhiteSpace(settings.Current.Template)
            ? "Sain baina uu [Нэр]. Tany [Төлбөр] tugrugiin tulbur tuluguudui baina. Lavlah: 7000-0000"
            : settings.Current.Template;
    }

    /// <summary>Fired when the column mapping changes.</summary>
    public event EventHandler? ColumnsChanged;

    public ObservableCollection<Contact> Contacts { get; } = new();
    public ICollectionView ContactsView { get; }
    /// <summary>
    /// Replaced only through SetMappings, which also rebuilds Placeholders and the preview.
    /// </summary>
    public IReadOnlyList<ColumnMapping> Mappings { get; private set; } = Array.Empty<ColumnMapping>();
    public ObservableCollection<string> Placeholders { get; } = new();

    // ----------------------------------------------------------- counters

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasContacts))]
    private int _totalCount;

    /// <summary>
    /// All of these counters are recomputed together by RefreshStats from the current contact
    /// statuses.
    /// </summary>
    [ObservableProperty] private int _sentCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private int _skippedCount;
    [ObservableProperty] private int _pendingCount;

    public bool HasContacts => TotalCount > 0;

    // ----------------------------------------------------------- composer

    [ObservableProperty]
    private string _template = "";

    [ObservableProperty]
    private Contact? _selectedContact;

    [ObservableProperty] private string _previewText = "";
    [ObservableProperty] private string _lengthInfo = "";
    [ObservableProperty] private bool _isMultipart;
    [ObservableProperty] private string? _templateWarning;

    /// <summary>
    /// Editing the template or picking a different contact both re-render the preview.
    /// </summary>
    partial void OnTemplateChanged(string value) => UpdatePreview();
    partial void OnSelectedContactChanged(Contact? value) => UpdatePreview();

    /// <summary>Requests insertion of a placeholder into the composer.</summary>
    [RelayCommand]
    private void InsertPlaceholder(string? name)
    {
        // Only the bracketed token is raised. Putting it into the composer is left to whoever
        // handles PlaceholderRequested; a null or empty name raises nothing.
        if (!string.IsNullOrEmpty(name))
            PlaceholderRequested?.Invoke(this, "[" + name + "]");
    }

    public event EventHandler<string>? PlaceholderRequested;

    // ----------------------------------------------------------- contacts

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private StatusFilter _filter;

    /// <summary>
    /// When this flag flips, each listed command re-checks whether it can execute. Idle-only
    /// commands turn off during a send, and PauseResume and Stop turn on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(PasteNumbersCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendTestCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryFailedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScheduleCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveAsTemplateCommand))]
    [NotifyCanExecuteChangedFor(nameof(PauseResumeCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand))]
    private bool _isSending;

    public bool IsIdle => !IsSending;

    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string? _gatewayInfo;
    [ObservableProperty] private string? _sourceFileName;

    /// <summary>
    /// Search text and status filter are both read by FilterContact, so a change to either re-runs
    /// the filter over the view.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ContactsView.Refresh();
    partial void OnFilterChanged(StatusFilter value) => ContactsView.Refresh();

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ImportFileAsync()
    {
        // Import runs in three steps: pick a file, let ImportViewModel parse it and the user
        // confirm columns in a modal window, then merge the result into Contacts.
        var dialog = new OpenFileDialog
        {
            Filter = ContactImporter.FileFilter,
            Title = "Харилцагчийн жагсаалт сонгох"
        };
        if (dialog.ShowDialog() != true) return;

        var vm = _services.GetRequiredService<ImportViewModel>();
        try
        {
            // A read failure shows an alert and ends the import before the window opens.
            vm.Load(dialog.FileName, hasExistingContacts: Contacts.Count > 0);
        }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync("Файл уншиж чадсангүй", ex.Message);
            return;
        }

        var window = _services.GetRequiredService<ImportWindow>();
        window.DataContext = vm;
        window.Owner = Application.Current.MainWindow;
        if (window.ShowDialog() != true || vm.Result is null) return;

        var result = vm.Result;
        // Replace mode clears the list first. In append mode, imported contacts are added even if
        // their phone is already in the list; the hash set only counts phones not seen before.
        if (!vm.AppendToExisting) Contacts.Clear();

        var existing = Contacts.Select(c => c.Phone).ToHashSet();
        int added = 0;
        foreach (var contact in result.Contacts)
        {
            Contacts.Add(contact);
            if (existing.Add(contact.Phone)) added++;
        }

        // When appending, existing mappings come first, so DistinctBy keeps the old mapping for
        // any column index both sources share.
        IReadOnlyList<ColumnMapping> mappings = vm.AppendToExisting
            ? Mappings.Concat(vm.Mappings).DistinctBy(m => m.Column).ToList()
            : vm.Mappings;
        SetMappings(mappings);
        SourceFileName = Path.GetFileName(dialog.FileName);

        // A preset chosen during import replaces the composer text only when its template is
        // non-empty.
        var preset = vm.AppliedPreset;
        if (preset?.MessageTemplate?.Length > 0)
            Template = preset.MessageTemplate;

        SelectedContact = Contacts.FirstOrDefault();

        string summary = $"{result.Contacts.Count} харилцагч ({result.RowsRead} мөр) импортлолоо.";
        if (result.RowsWithoutPhone > 0)
            summary += $" {result.RowsWithoutPhone} мөрөнд зөв утас олдсонгүй.";
        // At most 15 warnings are listed. With 20 warnings, for example, 15 are shown followed by
        // a line counting the other 5.
        if (result.Warnings.Count > 0)
            await _dialogs.AlertAsync("Импорт — анхааруулга", summary + "\n\n" +
                string.Join("\n", result.Warnings.Take(15)) +
                (result.Warnings.Count > 15 ? $"\n… болон өөр {result.Warnings.Count - 15}" : ""));
        else
            _dialogs.Success("Импорт амжилттай", summary);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task PasteNumbersAsync()
    {
        // A null result means the prompt was cancelled.
        var text = await _dialogs.PromptAsync(
            "Дугаар буулгах",
            "Өөрийн харилцагчдын утасны дугаарыг мөр бүрт эсвэл таслалаар тусгаарлан оруулна уу. " +
            "Буруу болон давхардсан дугаарыг автоматаар хасна.",
            "99112233\n88112233", multiline: true);
        if (text is null) return;

        var numbers = PhoneNumber.ParseMany(text);
        var existing = Contacts.Select(c => c.Phone).ToHashSet();
        int added = 0;
        // existing.Add returns false for numbers already in the list and for repeats within the
        // pasted text. If 3 numbers are pasted and 1 is already present, added is 2 and the
        // message reports 1 duplicate.
        foreach (var phone in numbers.Where(existing.Add))
        {
            Contacts.Add(new Contact(phone));
            added++;
        }

        // With no mappings this call only clears the placeholders and refreshes the preview for
        // the new contacts.
        if (Mappings.Count == 0) SetMappings(Array.Empty<ColumnMapping>());
        SelectedContact ??= Contacts.FirstOrDefault();
        _dialogs.Info("Дугаар нэмэгдлээ", $"{added} шинэ дугаар нэмэгдлээ ({numbers.Count - added} давхардсан).");
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ClearAsync()
    {
        if (Contacts.Count == 0) return;
        if (!await _dialogs.ConfirmAsync("Жагсаалт цэвэрлэх", $"{Contacts.Count} харилцагчийг жагсаалтаас хасах уу?", "Цэвэрлэх", "Болих"))
            return;

        // Clearing also resets mappings, the source file name and any leftover progress text, so
        // the next import starts fresh.
        Contacts.Clear();
        SetMappings(Array.Empty<ColumnMapping>());
        SourceFileName = null;
        ProgressPercent = 0;
        ProgressText = "";
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void RemoveSelected(IList? items)
    {
        if (items is null) return;
        // The selection is copied first, so removing contacts does not change the list while it is
        // being enumerated.
        foreach (var contact in items.OfType<Contact>().ToList())
            Contacts.Remove(contact);
    }

    private bool FilterContact(object item)
    {
        if (item is not Contact c) return false;

        // Pending covers every status ordered at or below Sending in DeliveryStatus, so contacts
        // that are mid-send still count as pending.
        bool statusOk = Filter switch
        {
            StatusFilter.Pending => c.Status <= DeliveryStatus.Sending,
            StatusFilter.Sent => c.Status == DeliveryStatus.Sent,
            StatusFilter.Failed => c.Status == DeliveryStatus.Failed,
            StatusFilter.Skipped => c.Status == DeliveryStatus.Skipped,
            _ => true
        };
        if (!statusOk) return false;
        if (string.IsNullOrWhiteSpace(SearchText)) return true;

        // The trimmed query matches, case-insensitively, the phone or any field value of the
        // contact.
        string q = SearchText.Trim();
        return c.Phone.Contains(q, StringComparison.OrdinalIgnoreCase)
               || c.Fields.Values.Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (Contacts.Count == 0)
        {
            _dialogs.Warning("Экспорт", "Жагсаалт хоосон байна.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = $"SMS-үр-дүн-{DateTime.Now:yyyyMMdd-HHmm}.xlsx"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The contacts are copied on the UI thread so the background export never enumerates
            // the observable collection while it changes. Export has no CanExecute, so it can run
            // during a send.
            var snapshot = Contacts.ToList();
            await Task.Run(() => ResultExporter.Export(dialog.FileName, snapshot, Mappings));
            // After a successful export the file is opened with its associated application through
            // the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync("Экспорт амжилтгүй", ex.Message);
        }
    }

    // ----------------------------------------------------------- sending

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SendTestAsync()
    {
        // A test send does not set IsSending, and it bypasses the planner, blacklist and trial
        // limit.
        var gateway = await EnsureGatewayReadyAsync();
        if (gateway is null) return;

        var number = await _dialogs.PromptAsync(
            "Туршилтын SMS",
            "Загварыг сонгосон харилцагчийн өгөгдлөөр бөглөж дараах дугаар руу илгээнэ.",
            "99112233", multiline: false, initial: _settings.Current.MonitorNumber);
        if (number is null) return;

        var phone = PhoneNumber.Normalize(number);
        if (phone is null)
        {
            _dialogs.Warning("Туршилтын SMS", "Утасны дугаар буруу байна.");
            return;
        }

        // The test message uses the selected contact's data, then the first contact's, and with an
        // empty list a bare contact holding only the target phone.
        var contact = SelectedContact
                      ?? Contacts.FirstOrDefault()
                      ?? new Contact(phone);
        var text = new MessageTemplate(Template).Render(contact, new RenderOptions { Transliterate = _settings.Current.Transliterate });

        // CancellationToken.None means Stop cannot cancel a test send.
        var result = await gateway.SendAsync(phone, text, CancellationToken.None);
        if (result.Success)
            _dialogs.Success("Туршилтын SMS илгээгдлээ", result.Info ?? phone);
        else
            await _dialogs.AlertAsync("Илгээж чадсангүй", result.Error ?? "Тодорхойгүй алдаа");
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task RetryFailedAsync()
    {
        // Only contacts whose status is Failed are sent again; the label marks them as failed ones
        // in the confirmation prompt.
        var failed = Contacts.Where(c => c.Status == DeliveryStatus.Failed).ToList();
        if (failed.Count == 0)
        {
            _dialogs.Info("Дахин илгээх", "Алдаатай харилцагч алга.");
            return;
        }
        await SendCoreAsync(failed, label: "алдаатай");
    }

    /// <summary>
    /// The whole list is passed in; the planner decides which contacts actually get a message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task SendAsync() => SendCoreAsync(Contacts.ToList(), label: null);

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ScheduleAsync()
    {
        // Scheduling takes every contact not yet Sent, so Failed and Skipped contacts are
        // included.
        var pending = Contacts.Where(c => c.Status != DeliveryStatus.Sent).ToList();
        if (pending.Count == 0)
        {
            _dialogs.Warning("Хуваарьт илгээлт", "Илгээгдээгүй харилцагч алга. Эхлээд жагсаалт импортлоно уу.");
            return;
        }
        if (string.IsNullOrWhiteSpace(Template))
        {
            _dialogs.Warning("Хуваарьт илгээлт", "Мессежийн загвар хоосон байна.");
            return;
        }

        // The trial check uses the current gateway. It applies only to non-simulation gateways
        // without a license, and it offers the license page instead of scheduling.
        if (IsTrial(_gateways.Current))
        {
            if (await _dialogs.ConfirmAsync("Лиценз шаардлагатай",
                    "Хуваарьт илгээлт нь лицензтэй хувилбарт ажиллана.\n\nЛицензийн хуудас руу шилжих үү?", "Шилжих", "Болих"))
                Navigate(typeof(Views.Pages.AboutPage));
            return;
        }

        var name = SourceFileName is null
            ? $"Илгээлт {DateTime.Now:MM-dd}"
            : Path.GetFileNameWithoutExtension(SourceFileName);
        var prompt = await _dialogs.PromptScheduleAsync(
            name, $"{pending.Count} харилцагч руу одоогийн загвараар илгээнэ.");
        // The deconstruction pattern fails on a null result (cancelled dialog), which ends the
        // command.
        if (prompt is not var (title, at)) return;

        // The template is saved to settings before the schedule is stored, then the scheduler is
        // told its list changed.
        SaveTemplate();
        _schedules.Add(title, at, Template, SourceFileName, pending, Mappings, _settings.Current.ToCampaignOptions());
        _scheduler.NotifyChanged();

        _dialogs.Success("Хуваарьт илгээлт товлогдлоо",
            $"\"{title}\" — {at:yyyy-MM-dd HH:mm}, {pending.Count} харилцагч.");
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SaveAsTemplateAsync()
    {
        // A preset needs a Phone column. Pasted numbers alone leave Mappings empty, which fails
        // this check.
        if (Mappings.All(m => m.Role != ColumnRole.Phone))
        {
            _dialogs.Warning("Загвар хадгалах", "Эхлээд Excel/CSV импортлоно уу — загвар нь баганын тохиргоо болон мессежийг хамт хадгална.");
            return;
        }

        var name = await _dialogs.PromptAsync(
            "Загвар хадгалах",
            "Баганын тохиргоо болон одоогийн мессежийн текстийг нэг загвар болгон хадгална. Ижил бүтэцтэй файл импортлоход автоматаар сонгогдоно.",
            "Жишээ: СӨХ-ийн сарын төлбөр",
            initial: SourceFileName is null ? null : Path.GetFileNameWithoutExtension(SourceFileName));
        if (string.IsNullOrWhiteSpace(name)) return;

        var presets = _settings.Current.ImportPresets;
        // Names are trimmed and compared without case using the current culture, so saving under
        // an existing name overwrites that preset.
        var preset = presets.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));
        if (preset is null)
        {
            preset = new ImportPreset { Name = name.Trim() };
            presets.Add(preset);
        }
        // The header flag is set when any mapping carries a header text; the column list is
        // rebuilt from the current mappings.
        preset.FirstRowIsHeader = Mappings.Any(m => !string.IsNullOrWhiteSpace(m.Header));
        preset.Columns = Mappings.Select(m => new PresetColumn(m.Column, m.Role, m.Header)).ToList();
        preset.MessageTemplate = Template;
        preset.UpdatedAt = DateTimeOffset.Now;
        _settings.Save();

        TemplatesChanged?.Invoke(this, EventArgs.Empty);
        _dialogs.Success("Загвар хадгалагдлаа", $"\"{preset.Name}\" — \"Загварууд\" хуудаснаас засаж болно.");
    }

    public event EventHandler? TemplatesChanged;

    [RelayCommand(CanExecute = nameof(IsSending))]
    private void PauseResume()
    {
        // The command is enabled only while sending, but _pause is still checked because it is
        // nulled in SendCoreAsync's finally block.
        if (_pause is null) return;
        if (_pause.IsPaused)
        {
            _pause.Resume();
            IsPaused = false;
        }
        else
        {
            _pause.Pause();
            IsPaused = true;
            // The paused prefix is prepended to the current text; the next progress report after
            // resuming overwrites it.
            ProgressText = "Түр зогссон — " + ProgressText;
        }
    }

    [RelayCommand(CanExecute = nameof(IsSending))]
    private async Task StopAsync()
    {
        if (await _dialogs.ConfirmAsync(
                "Илгээлт зогсоох",
                "Илгээлтийг зогсоох уу? Илгээгдээгүй харилцагчид \"Хүлээгдэж буй\" төлөвт үлдэх ба дараа нь үргэлжлүүлж болно.",
                "Зогсоох", "Болих"))
        {
            // The pause is released before the token is cancelled, so a paused run is not left
            // held when it is stopped.
            _pause?.Resume();
            _cts?.Cancel();
        }
    }

    /// <summary>Asks whether to close while a campaign is running; cancels it if confirmed.</summary>
    public async Task<bool> ConfirmCloseWhileSendingAsync()
    {
        // Returning true lets the caller close. The token is only cancelled here and the run is
        // not awaited.
        if (!await _dialogs.ConfirmAsync("Илгээлт явагдаж байна", "Програмыг хаавал илгээлт зогсоно. Хаах уу?", "Хаах", "Болих"))
            return false;
        _cts?.Cancel();
        return true;
    }

    private async Task SendCoreAsync(IReadOnlyList<Contact> contacts, string? label)
    {
        // Checks run in order: the list is not empty, the template is not blank, no other campaign
        // is busy, and the gateway is ready. Any failure returns before settings or statuses
        // change.
        if (contacts.Count == 0)
        {
            _dialogs.Warning("Илгээх", "Эхлээд харилцагчийн жагсаалт импортлох эсвэл дугаар оруулна уу.");
            return;
        }
        if (string.IsNullOrWhiteSpace(Template))
        {
            _dialogs.Warning("Илгээх", "Мессежийн загвар хоосон байна.");
            return;
        }
        if (_campaigns.IsBusy)
        {
            _dialogs.Warning("Илгээх", "Өөр (хуваарьт) илгээлт явагдаж байна. Дууссаны дараа оролдоно уу.");
            return;
        }

        var gateway = await EnsureGatewayReadyAsync();
        if (gateway is null) return;

        SaveTemplate();
        var s = _settings.Current;
        var options = s.ToCampaignOptions();

        // Blacklist entries are normalized and any that fail normalization are dropped.
        // RefreshStats runs right after Build so counters reflect any statuses set while planning.
        var plan = CampaignPlanner.Build(
            contacts,
            new MessageTemplate(Template),
            options,
            blacklist: s.Blacklist.Select(PhoneNumber.Normalize).OfType<string>().ToHashSet());
        RefreshStats();

        // In trial mode, a plan needing more than one SMS is cut to a single message with
        // CampaignPlanner.Limit, but only after the user agrees.
        bool trial = IsTrial(gateway);
        if (trial && plan.SmsCount > 1)
        {
            if (!await _dialogs.ConfirmAsync(
                    "Туршилтын хувилбар",
                    "Лицензгүй (туршилтын) хувилбарт нэг удаад 1 SMS илгээх боломжтой.\n\n" +
                    "Жагсаалтын эхний хүлээн авагч руу 1 SMS илгээх үү? Бусад нь \"Хүлээгдэж буй\" хэвээр үлдэнэ.\n\n" +
                    $"Бүх {plan.Recipients} хүлээн авагч руу илгээхийн тулд \"Лиценз ба тухай\" хуудаснаас лиценз худалдаж авна уу.",
                    "1 SMS илгээх", "Болих"))
            {
                // On decline, every Skipped contact in the passed list is reset, which returns the
                // list to its unplanned state.
                foreach (var c in contacts.Where(c => c.Status == DeliveryStatus.Skipped))
                    c.ResetDelivery();
                RefreshStats();
                return;
            }
            plan = CampaignPlanner.Limit(plan, 1);
        }

        // An empty plan means nothing remains to send; the already-sent, blacklist and duplicate
        // counts explain why.
        if (plan.Messages.Count == 0)
        {
            await _dialogs.AlertAsync("Илгээх зүйл алга",
                $"Бүх харилцагч илгээгдсэн, хар жагсаалтад орсон эсвэл давхардсан байна.\n\n" +
                $"Өмнө илгээгдсэн: {plan.AlreadySent}\nХар жагсаалт: {plan.Blacklisted}\nДавхардсан: {plan.Duplicates}");
            return;
        }

        // The estimate allows the configured delay plus 1.5 s per SMS. For 40 SMS with a 3 s
        // delay: 40 × 4.5 = 180 s, shown as "3 мин 0 сек".
        var estimate = TimeSpan.FromSeconds(plan.SmsCount * (options.DelayBetweenMessages.TotalSeconds + 1.5));
        var prompt =
            $"{plan.Recipients} {(label is null ? "" : label + " ")}хүлээн авагч руу {plan.SmsCount} SMS илгээх үү?\n\n" +
            $"Gateway: {gateway.DisplayName}\n" +
            $"Хоорондын завсар: {options.DelayBetweenMessages.TotalSeconds:0} сек · Ойролцоогоор {FormatDuration(estimate)}\n";
        if (plan.AlreadySent > 0) prompt += $"Өмнө илгээгдсэн (алгасна): {plan.AlreadySent}\n";
        if (plan.Blacklisted > 0) prompt += $"Хар жагсаалт (алгасна): {plan.Blacklisted}\n";
        if (plan.Duplicates > 0) prompt += $"Давхардсан (алгасна): {plan.Duplicates}\n";
        if (plan.Warnings.Count > 0) prompt += $"\n⚠ {string.Join("\n⚠ ", plan.Warnings)}";
        if (gateway.Kind == GatewayKind.Simulation)
            prompt += "\n\nСимуляц горим — бодитоор SMS илгээгдэхгүй.";
        if (trial)
            prompt += "\n\nТуршилтын хувилбар: 1 SMS.";

        // Declining the confirmation undoes the Skipped marks the same way as declining the trial
        // offer.
        if (!await _dialogs.ConfirmAsync("Илгээлт эхлүүлэх", prompt, "Илгээх", "Болих"))
        {
            foreach (var c in contacts.Where(c => c.Status == DeliveryStatus.Skipped))
                c.ResetDelivery();
            RefreshStats();
            return;
        }

        // The token source and pause controller are set before IsSending turns true, so Stop and
        // PauseResume find them once they are enabled.
        _cts = new CancellationTokenSource();
        _pause = new PauseController();
        IsSending = true;
        IsPaused = false;
        GatewayInfo = null;

        // Progress<T> captures the UI synchronization context here, so the handler updates bound
        // properties on the UI thread.
        var progress = new Progress<CampaignProgress>(p =>
        {
            ProgressPercent = p.Percent;
            GatewayInfo = p.GatewayInfo;
            string eta = p.Remaining is { } rem ? " · үлдсэн ≈ " + FormatDuration(rem) : "";
            ProgressText = $"{p.Processed}/{p.Total} SMS · амжилттай {p.Sent} · алдаа {p.Failed}{eta}"
                           + (p.CurrentPhone is null ? "" : " · " + p.CurrentPhone);
            RefreshStats();
        });

        // Any exception from the run becomes a StoppedByGateway result with nothing sent or failed
        // and the whole SMS count not attempted, so the switch below still reports it.
        CampaignResult result;
        try
        {
            (result, _) = await _campaigns.RunAsync(plan, gateway, Template, SourceFileName, options, progress, _pause, cancellationToken: _cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Campaign crashed");
            result = new CampaignResult(CampaignOutcome.StoppedByGateway, 0, 0, plan.SmsCount, TimeSpan.Zero, ex.Message);
        }
        finally
        {
            // The finally block restores idle state whatever the outcome, which re-enables the
            // idle commands and drops the token source and pause controller.
            IsSending = false;
            IsPaused = false;
            _cts.Dispose();
            _cts = null;
            _pause = null;
        }

        // The final recount is queued at Background priority, so it runs after higher-priority
        // work already on the dispatcher.
        await Application.Current.Dispatcher.InvokeAsync(RefreshStats, System.Windows.Threading.DispatcherPriority.Background);
        string summary = $"Амжилттай: {result.Sent} · Алдаа: {result.Failed} · Илгээгдээгүй: {result.NotAttempted} · Хугацаа: {FormatDuration(result.Elapsed)}";
        ProgressText = summary;

        // A completed run with no failures gets a simple success notice; failures, cancellation
        // and other outcomes get their own messages.
        switch (result.Outcome)
        {
            case CampaignOutcome.Completed when result.Failed == 0:
                _dialogs.Success("Илгээлт дууслаа", summary);
                break;
            case CampaignOutcome.Completed:
                await _dialogs.AlertAsync("Илгээлт дууслаа", summary + "\n\nАлдаатайг \"Алдаатайг дахин илгээх\" товчоор дахин илгээж болно.");
                break;
            case CampaignOutcome.Cancelled:
                _dialogs.Warning("Илгээлт зогслоо", summary);
                break;
            default:
                await _dialogs.AlertAsync("Илгээлт зогслоо", result.Message + "\n\n" + summary);
                break;
        }
    }

    // ------------------------------------------------------------ helpers

    private bool IsTrial(ISmsGateway gateway) => gateway.Kind != GatewayKind.Simulation && !_license.IsLicensed;

    /// <summary>
    /// A gateway that is not ready returns null whatever the user answers. The offer only moves
    /// them to the device page for a modem or the settings page otherwise.
    /// </summary>
    private async Task<ISmsGateway?> EnsureGatewayReadyAsync()
    {
        var gateway = _gateways.Current;
        if (!gateway.IsReady)
        {
            var goTo = gateway.Kind == GatewayKind.Modem ? typeof(DevicePage) : typeof(SettingsPage);
            if (await _dialogs.ConfirmAsync("Gateway бэлэн биш",
                    gateway.NotReadyReason + "\n\nТохируулах хуудас руу шилжих үү?",
                    "Шилжих", "Болих"))
                Navigate(goTo);
            return null;
        }
        return gateway;
    }

    private static void Navigate(Type page)
    {
        // Navigation happens only when the main window is a MainWindow; otherwise the request is
        // ignored.
        if (Application.Current.MainWindow is MainWindow main)
            main.RootNavigation.Navigate(page);
    }

    /// <summary>
    /// Only Text and Number columns become placeholders. ColumnsChanged is raised before the
    /// preview is rebuilt.
    /// </summary>
    private void SetMappings(IReadOnlyList<ColumnMapping> mappings)
    {
        Mappings = mappings;
        Placeholders.Clear();
        foreach (var m in mappings.Where(m => m.Role is ColumnRole.Text or ColumnRole.Number))
            Placeholders.Add(m.PlaceholderName);
        ColumnsChanged?.Invoke(this, EventArgs.Empty);
        UpdatePreview();
    }

    /// <summary>
    /// The preview renders against the selected contact, otherwise the first one; with no contacts
    /// an empty-phone contact is used so the template still renders.
    /// </summary>
    private void UpdatePreview()
    {
        var template = new MessageTemplate(Template ?? "");
        var contact = SelectedContact ?? Contacts.FirstOrDefault();
        var options = new RenderOptions { Transliterate = _settings.Current.Transliterate };

        PreviewText = contact is null
            ? template.Render(new Contact(""), options)
            : template.Render(contact, options);

        // The rendered text is measured for encoding and segments; more than one segment marks the
        // message as multipart.
        SmsInfo info = SmsEncoding.Analyze(PreviewText);
        LengthInfo = info.ToString();
        IsMultipart = info.Segments > 1;

        // Missing-field warnings need a real contact, so an empty list never shows one.
        var missing = contact is null ? [] : template.MissingFields(contact);
        TemplateWarning = missing.Count == 0
            ? null
            : "Олдоогүй талбар: " + string.Join(", ", missing.Select(m => "[" + m + "]"));
    }

    /// <summary>
    /// Any status other than Sent, Failed or Skipped counts as pending, so the four counts always
    /// add up to TotalCount.
    /// </summary>
    private void RefreshStats()
    {
        TotalCount = Contacts.Count;
        int sent = 0, failed = 0, skipped = 0, pending = 0;
        foreach (var c in Contacts)
        {
            switch (c.Status)
            {
                case DeliveryStatus.Sent: sent++; break;
                case DeliveryStatus.Failed: failed++; break;
                case DeliveryStatus.Skipped: skipped++; break;
                default: pending++; break;
            }
        }
        SentCount = sent;
        FailedCount = failed;
        SkippedCount = skipped;
        PendingCount = pending;
    }

    /// <summary>
    /// Whole hours and minutes are truncated. For example, 65 minutes gives "1 ц 5 мин", and
    /// anything under a second still shows "1 сек".
    /// </summary>
    private static string FormatDuration(TimeSpan t)
    {
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} ц {t.Minutes} мин";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} мин {t.Seconds} сек";
        return $"{Math.Max(1, (int)t.TotalSeconds)} сек";
    }

    /// <summary>
    /// This writes the composer text into the current settings and persists it; sending and
    /// scheduling call it first.
    /// </summary>
    public void SaveTemplate()
    {
        _settings.Current.Template = Template;
        _settings.Save();
    }
}
