/*
 * Edits the saved import presets held in the settings store, each pairing spreadsheet column
 * letters and roles with a message template. Presets is rebuilt from settings, sorted by name, and
 * whichever preset becomes Selected is copied by Load into the editable Name, MessageTemplate,
 * FirstRowIsHeader and Columns. Edits to any of these set IsDirty through MarkDirty, and column
 * changes rebuild Placeholders. SaveAsync validates the form, writes it back into the settings
 * list, saves and reselects the preset. The campaign view model triggers a reload when its
 * templates change, and UseMessage hands the current message back to it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.App.Views;
using Zenveza.Sms.App.Views.Pages;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Messaging;
using Zenveza.Sms.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>
/// Импортын загвар засах цонх. Excel-ийн баганын үсэг бүрд үүрэг оноож,
/// зурвасын загвартай хамт нэрлэсэн загвар болгон хадгална.
/// </summary>
public sealed partial class TemplatesViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly ContactImporter _importer;
    private readonly DialogService _dialogs;
    private readonly CampaignViewModel _campaign;

    /// <summary>Загвар ачаалах үед өөрчлөлтийг (IsDirty) тэмдэглэхгүй.</summary>
    private bool _loading;

    public ObservableCollection<ImportPreset> Presets { get; } = [];
    public ObservableCollection<TemplateColumn> Columns { get; } = [];
    public ObservableCollection<string> Placeholders { get; } = [];

    public TemplatesViewModel(
        ISettingsStore settings,
        ContactImporter importer,
        DialogService dialogs,
        CampaignViewModel campaign)
    {
        _settings = settings;
        _importer = importer;
        _dialogs = dialogs;
        _campaign = campaign;
        // Column add, remove and clear rebuild the placeholders here; edits inside an existing row
        // are caught by the handler that AddColumnRow attaches.
        campaign.TemplatesChanged += (_, _) => Refresh();
        Columns.CollectionChanged += (_, _) => UpdatePlaceholders();
        Refresh();
    }

    /// <summary>Зурвасын талбарт оруулах орлуулагчийг (жишээ нь [Нэр]) дамжуулна.</summary>
    public event EventHandler<string>? PlaceholderRequested;

    public static IReadOnlyList<RoleOption> RoleOptions => ImportViewModel.RoleOptions;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial ImportPreset? Selected { get; set; }

    public bool HasSelection => Selected is not null;

    [ObservableProperty] public partial bool IsEmpty { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty] public partial string MessageTemplate { get; set; } = string.Empty;

    [ObservableProperty] public partial bool FirstRowIsHeader { get; set; } = true;

    [ObservableProperty] public partial string LengthInfo { get; set; } = string.Empty;

    [ObservableProperty] public partial bool IsDirty { get; set; }

    private void MarkDirty() { if (!_loading) IsDirty = true; }

    /// <summary>Хадгалсан загваруудыг дахин уншиж, өмнөх сонголтыг боломжтой бол хадгална.</summary>
    public void Refresh()
    {
        // The Id is captured before clearing, because reassigning Selected below reloads the form.
        // The saved selection is kept if that preset still exists, otherwise the first one is
        // chosen.
        var selectedId = Selected?.Id;
        Presets.Clear();
        foreach (var preset in _settings.Current.ImportPresets.OrderBy(p => p.Name, StringComparer.CurrentCulture))
            Presets.Add(preset);
        IsEmpty = Presets.Count == 0;

        Selected = Presets.FirstOrDefault(p => p.Id == selectedId) ?? Presets.FirstOrDefault();
        // If Selected was already null, the assignment above is no change and Load does not run,
        // so the form is cleared explicitly.
        if (Selected is null)
            Load(null);
    }

    private void Load(ImportPreset? preset)
    {
        // While _loading is set, the change callbacks for Name, MessageTemplate, FirstRowIsHeader
        // and the rows do not mark the form dirty. LengthInfo is still recomputed.
        _loading = true;
        Columns.Clear();
        if (preset is null)
        {
            Name = string.Empty;
            MessageTemplate = string.Empty;
            FirstRowIsHeader = true;
        }
        else
        {
            Name = preset.Name;
            MessageTemplate = preset.MessageTemplate;
            FirstRowIsHeader = preset.FirstRowIsHeader;
            // Ignored columns are not shown, so they are dropped from the stored list on the next
            // save.
            foreach (var column in preset.Columns.Where(c => c.Role != ColumnRole.Ignore))
                AddColumnRow(new TemplateColumn
                {
                    Letter = column.Column,
                    Header = column.Header ?? string.Empty,
                    Role = column.Role
                });
        }
        _loading = false;
        IsDirty = false;
        UpdatePlaceholders();
    }

    private void AddColumnRow(TemplateColumn column)
    {
        // Header and role edits change which placeholders exist, so any change on a row rebuilds
        // the list as well as marking it dirty.
        column.PropertyChanged += (_, _) => { MarkDirty(); UpdatePlaceholders(); };
        Columns.Add(column);
    }

    /// <summary>Загвар талбарууд — зурвасанд оруулж болох нэрс.</summary>
    private void UpdatePlaceholders()
    {
        Placeholders.Clear();
        // Only Text and Number columns become placeholders, using the header or the letter if the
        // header is blank. For example, B with an empty header gives "B", and B with header "Нэр"
        // gives "Нэр".
        foreach (var column in Columns.Where(c => c.Role is ColumnRole.Text or ColumnRole.Number))
            Placeholders.Add(string.IsNullOrWhiteSpace(column.Header) ? column.Letter : column.Header);
    }

    [RelayCommand]
    private void New()
    {
        // Load(null) runs explicitly because the assignment above only triggers it when a preset
        // was selected. IsDirty is then forced on, since this preset exists only in the form.
        Selected = null;
        Load(null);
        Name = "Шинэ загвар";
        AddColumnRow(new TemplateColumn { Letter = "A", Header = "Утас", Role = ColumnRole.Phone });
        AddColumnRow(new TemplateColumn { Letter = "B", Header = "Нэр", Role = ColumnRole.Text });
        IsDirty = true;
    }

    /// <summary>Хамгийн сүүлийн баганын дараах үсгээр шинэ багана нэмнэ.</summary>
    [RelayCommand]
    private void AddColumn()
    {
        // The new index is one past the highest existing index, with blank or invalid letters
        // counting as 0. Columns at indices 1 and 3 give 4. A list whose only letter is invalid
        // gives 1, the same as an empty list.
        var next = Columns.Count == 0 ? 1 : Columns.Max(c => SafeIndex(c.Letter)) + 1;
        AddColumnRow(new TemplateColumn
        {
            Letter = ContactImporter.ColumnLetter(next),
            Role = ColumnRole.Text
        });
        // AddColumnRow only hooks later row edits, so adding the row must mark the form dirty
        // itself.
        MarkDirty();
    }

    [RelayCommand]
    private void RemoveColumn(TemplateColumn? column)
    {
        // Remove returns false for a row not in the list, so only a real removal marks the form
        // dirty.
        if (column is not null && Columns.Remove(column))
            MarkDirty();
    }

    [RelayCommand]
    private void InsertPlaceholder(string? name)
    {
        // Null or empty names are ignored. "Нэр" is sent as "[Нэр]" for the view to insert.
        if (!string.IsNullOrEmpty(name))
            PlaceholderRequested?.Invoke(this, "[" + name + "]");
    }

    /// <summary>Жишээ файлын эхний sheet-ээс баганын бүтцийг уншина.</summary>
    [RelayCommand]
    private async Task LoadFromFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = ContactImporter.FileFilter,
            Title = "Жишээ файлаас бүтэц унших",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // First() throws on a workbook with no sheets, and that error is shown by the catch
            // below. Only the 30-row preview runs off the UI thread.
            var sheet = _importer.GetSheetNames(dialog.FileName).First();
            var preview = await Task.Run(() => _importer.Preview(dialog.FileName, sheet, 30));
            var hasHeader = ColumnDetector.LooksLikeHeader(preview);
            var detected = ColumnDetector.Detect(preview, hasHeader);
            // The file name becomes the preset name only for a blank, unsaved form.
            if (Selected is null && Columns.Count == 0)
                Name = Path.GetFileNameWithoutExtension(dialog.FileName);

            FirstRowIsHeader = hasHeader;
            Columns.Clear();
            // Ignored columns are kept only when they have a header. The result is not persisted
            // until SaveAsync.
            foreach (var d in detected.Where(c => c.Role != ColumnRole.Ignore || !string.IsNullOrWhiteSpace(c.Header)))
                AddColumnRow(new TemplateColumn { Letter = d.Letter, Header = d.Header, Role = d.Role });
            IsDirty = true;
            _dialogs.Info("Бүтэц уншигдлаа", $"{Columns.Count} багана. Үүргийг шалгаад хадгална уу.");
        }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync("Файл уншиж чадсангүй", ex.Message);
        }
    }

    /// <summary>
    /// NotifyCanExecuteChangedFor on Name re-evaluates this check whenever the name changes.
    /// </summary>
    private bool CanSave() => !string.IsNullOrWhiteSpace(Name);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        var name = Name.Trim();
        // The checks run in order: a phone column, valid letters, then a unique name. Each failure
        // alerts and returns before settings are touched.
        if (!Columns.Any(c => c.Role == ColumnRole.Phone))
        {
            await _dialogs.AlertAsync("Загвар хадгалах",
                "Утасны дугаартай (Утас) багана дор хаяж нэг байх ёстой.");
            return;
        }

        // Тохиргооны файлд бичихээс өмнө баганын үсэг бүрийг шалгана.
        var bad = Columns.FirstOrDefault(c => SafeIndex(c.Letter) == 0);
        if (bad is not null)
        {
            await _dialogs.AlertAsync("Загвар хадгалах",
                $"'{bad.Letter}' нь Excel-ийн баганын үсэг биш (A, B, … AA).");
            return;
        }

        var presets = _settings.Current.ImportPresets;
        // Names are compared case-insensitively in the current culture, skipping the preset being
        // edited by Id.
        if (presets.Any(p => p.Id != Selected?.Id &&
                             string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            await _dialogs.AlertAsync("Загвар хадгалах", $"\"{name}\" нэртэй загвар аль хэдийн байна.");
            return;
        }

        // A selected preset is the same object held in the settings list, so it is updated in
        // place. Only a new preset is appended. Letters are stored trimmed and upper-cased, and
        // blank headers are stored as null.
        var preset = Selected ?? new ImportPreset();
        preset.Name = name;
        preset.MessageTemplate = MessageTemplate;
        preset.FirstRowIsHeader = FirstRowIsHeader;
        preset.Columns = Columns.Select(c => new PresetColumn(
            c.Letter.Trim().ToUpperInvariant(), c.Role,
            string.IsNullOrWhiteSpace(c.Header) ? null : c.Header.Trim())).ToList();
        preset.UpdatedAt = DateTimeOffset.Now;
        if (Selected is null)
            presets.Add(preset);

        _settings.Save();
        IsDirty = false;
        // Жагсаалтыг шинэчилж, хадгалсан загварыг дахин сонгоно.
        Selected = null;
        Refresh();
        Selected = Presets.FirstOrDefault(p => p.Id == preset.Id);
        _dialogs.Success("Загвар хадгалагдлаа", $"\"{name}\" — ийм бүтэцтэй файл импортлоход автоматаар сонгогдоно.");
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        var preset = Selected;
        if (preset is null) return;
        if (!await _dialogs.ConfirmAsync("Загвар устгах", $"\"{preset.Name}\" загварыг устгах уу?",
                "Устгах", "Болих"))
            return;
        // After removal, Refresh selects the first remaining preset or clears the form if none are
        // left.
        _settings.Current.ImportPresets.RemoveAll(p => p.Id == preset.Id);
        _settings.Save();
        Selected = null;
        Refresh();
    }

    /// <summary>Одоогийн загварын зурвасыг Кампанит ажил дээр ашиглана.</summary>
    [RelayCommand]
    private void UseMessage()
    {
        // A blank message is ignored. Navigation happens only when the main window is a
        // MainWindow.
        if (string.IsNullOrWhiteSpace(MessageTemplate)) return;
        _campaign.Template = MessageTemplate;
        if (Application.Current.MainWindow is MainWindow main)
            main.RootNavigation.Navigate(typeof(CampaignPage));
    }

    /// <summary>
    /// Returns 0 as the invalid marker for blank letters or when ColumnIndex throws
    /// ArgumentException. Other exceptions still propagate.
    /// </summary>
    private static int SafeIndex(string letters)
    {
        try
        {
            return string.IsNullOrWhiteSpace(letters) ? 0 : ContactImporter.ColumnIndex(letters);
        }
        catch (ArgumentException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Every selection change reloads the form from the preset.
    /// </summary>
    partial void OnSelectedChanged(ImportPreset? value) => Load(value);
    partial void OnNameChanged(string value) => MarkDirty();
    partial void OnMessageTemplateChanged(string value)
    {
        // Length is measured on the raw template, transliterated to Latin first when the setting
        // is on, so placeholders count by their bracketed names.
        LengthInfo = string.IsNullOrEmpty(value)
            ? string.Empty
            : SmsEncoding.Analyze(_settings.Current.Transliterate ? Transliterator.ToLatin(value) : value) + " (талбар орлуулахаас өмнө)";
        MarkDirty();
    }
    partial void OnFirstRowIsHeaderChanged(bool value) => MarkDirty();
}
