using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>
/// Backs the import window: open a recipients file, preview a sheet, auto-detect the columns,
/// pick a saved <see cref="ImportPreset"/> (auto-applied when one matches confidently),
/// let the user correct the role per column, and import.
/// </summary>
public sealed partial class ImportViewModel : ObservableObject
{
    private readonly ContactImporter _importer;
    private readonly ISettingsStore _settings;
    private string? _path;                                        // backing store for the FileName property
    private SheetPreview? _preview;

    public ImportViewModel(ContactImporter importer, ISettingsStore settings)
    {
        _importer = importer;
        _settings = settings;
        _path = string.Empty;
        Sheets = [];
        Columns = [];
        FirstRowIsHeader = true;
        StartRow = 1;
        RowsInfo = string.Empty;
        PresetMatches = [];
        Mappings = [];
    }

    /// <summary>Raised to close the window; argument is whether the import produced a result to apply.</summary>
    public event EventHandler<bool>? CloseRequested;

    public string? FileName => Path.GetFileName(_path);
    public ObservableCollection<string> Sheets { get; }
    public ObservableCollection<ColumnSetting> Columns { get; }

    [ObservableProperty]
    private string? _selectedSheet;

    [ObservableProperty]
    private DataView? _previewRows;

    [ObservableProperty]
    private bool _firstRowIsHeader;

    [ObservableProperty]
    private int _startRow;

    [ObservableProperty]
    private int? _endRow;

    [ObservableProperty]
    private string? _rowsInfo;

    /// <summary>Whether the target group already has contacts — enables the append/overwrite choice.</summary>
    [ObservableProperty]
    private bool _hasExistingContacts;

    [ObservableProperty]
    private bool _appendToExisting;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Empty when there are no saved presets; otherwise sorted best match first.</summary>
    public ObservableCollection<PresetMatch> PresetMatches { get; }

    /// <summary>The chosen preset (auto-applied on load when confident); drives FirstRowIsHeader and the column roles.</summary>
    [ObservableProperty]
    private PresetMatch? _selectedPreset;

    /// <summary>One-line status explaining the preset pick, or that picking is available.</summary>
    [ObservableProperty]
    private string? _presetInfo;

    /// <summary>The preset currently selected, or null.</summary>
    public ImportPreset? AppliedPreset => SelectedPreset?.Preset;

    /// <summary>Set when the user clicks Import and the file parses cleanly.</summary>
    public ImportResult? Result { get; private set; }

    /// <summary>The column mappings used by the last successful import.</summary>
    public IReadOnlyList<ColumnMapping> Mappings { get; private set; }

    public static IReadOnlyList<RoleOption> RoleOptions { get; } =
    [
        new(ColumnRole.Ignore, "Алгасах"),
        new(ColumnRole.Phone, "Утас"),
        new(ColumnRole.Text, "Текст"),
        new(ColumnRole.Number, "Тоо (12,500)")
    ];

    /// <summary>
    /// Opens the workbook and lists its sheets. <paramref name="hasExistingContacts"/> is whether the
    /// target group already has contacts (shows the append/overwrite choice).
    /// </summary>
    public void Load(string path, bool hasExistingContacts)
    {
        _path = path;
        HasExistingContacts = hasExistingContacts;
        // FileName is computed from _path, so it needs an explicit change notification.
        OnPropertyChanged(nameof(FileName));

        Sheets.Clear();
        foreach (var name in _importer.GetSheetNames(path))
            Sheets.Add(name);

        // The assignment triggers OnSelectedSheetChanged, which loads the preview. It is null when
        // the workbook has no sheets, and the handler then does nothing.
        SelectedSheet = Sheets.FirstOrDefault();
    }

    partial void OnSelectedSheetChanged(string? value)
    {
        if (value is null)
            return;

        try
        {
            // Only the first 50 rows are loaded; this is for preview and detection, not the
            // import.
            _preview = _importer.Preview(_path!, value, 50);
            Error = null;
        }
        catch (Exception ex)
        {
            // The preview is cleared so the header and preset handlers return early instead of
            // using a stale sheet.
            Error = ex.Message;
            _preview = null;
            return;
        }

        // StartRow, FirstRowIsHeader, then BuildColumns, then RankPresets must stay in this order.
        // BuildColumns reads FirstRowIsHeader to detect headers, and applying a preset writes
        // roles into the freshly built Columns.
        StartRow = _preview.FirstRow;
        EndRow = null;
        // The count is inclusive: FirstRow 2 and LastRow 11 give 10 rows.
        RowsInfo = $"Ашиглагдсан мөр: {_preview.FirstRow}–{_preview.LastRow} (нийт {_preview.LastRow - _preview.FirstRow + 1})";
        // Setting this also fires OnFirstRowIsHeaderChanged over the previous sheet's Columns;
        // BuildColumns replaces them right after.
        FirstRowIsHeader = ColumnDetector.LooksLikeHeader(_preview);

        BuildColumns();
        BuildPreviewTable();
        // Auto-apply happens only here, on a sheet change, so a later re-rank would not override
        // the user's own choice.
        RankPresets(autoApply: true);
    }

    partial void OnFirstRowIsHeaderChanged(bool value)
    {
        if (_preview is null)
            return;

        foreach (var column in Columns)
        {
            // ColumnIndex is 1-based, while the row lists are 0-based.
            var index = ContactImporter.ColumnIndex(column.Letter) - 1;
            // A column beyond the first row's width gets an empty header instead of an
            // out-of-range read.
            column.Header = value && _preview.Rows.Count > 0 && index < _preview.Rows[0].Count
                ? _preview.Rows[0][index]!.Trim()
                : string.Empty;
        }
    }

    /// <summary>Applies the chosen preset's header setting and column roles.</summary>
    partial void OnSelectedPresetChanged(PresetMatch? value)
    {
        if (value is null || _preview is null)
            return;

        var preset = value.Preset;
        // This fires OnFirstRowIsHeaderChanged, so the column headers are refreshed before the
        // preset roles are assigned below.
        FirstRowIsHeader = preset.FirstRowIsHeader;

        // Without a header row the preset is matched on an empty header list, leaving only the
        // column set to resolve against.
        var resolved = PresetMatcher.Apply(preset, FirstRowIsHeader ? HeaderRow : [], _preview.Columns);

        foreach (var column in Columns)
            column.Role = resolved.TryGetValue(column.Letter, out var presetColumn) ? presetColumn.Role : ColumnRole.Ignore;

        Error = Columns.Any(c => c.Role == ColumnRole.Phone)
            ? null
            : "Энэ загварын утасны багана энэ файлд олдсонгүй — гараар сонгоно уу.";
    }

    /// <summary>The first preview row — the values a preset's headers get compared against.</summary>
    private IReadOnlyList<string?> HeaderRow
        => _preview is { Rows.Count: > 0 } preview ? preview.Rows[0] : [];

    private void RankPresets(bool autoApply)
    {
        PresetMatches.Clear();
        if (_preview is null)
            return;

        foreach (var match in PresetMatcher.Rank(_settings.Current.ImportPresets, HeaderRow, _preview.Columns.Count, 0.01))
            PresetMatches.Add(match);

        var best = PresetMatches.FirstOrDefault();
        // A confident match is selected here, which applies its roles through
        // OnSelectedPresetChanged.
        if (autoApply && best is not null && best.Score >= AutoApplyScore)
        {
            SelectedPreset = best;
            PresetInfo =
                $"\"{best.Preset.Name}\" загвар автоматаар сонгогдлоо ({best.Score:P0} таарсан)" +
                (string.IsNullOrWhiteSpace(best.Preset.MessageTemplate) ? ". Шалгаад импортлоно уу." : " — мессежийн текст нь хамт ачаалагдана.");
        }
        else
        {
            PresetInfo = PresetMatches.Count > 0 ? "Хадгалсан загвараас сонгож болно." : null;
        }
    }

    /// <summary>The best match auto-applies only at or above this score.</summary>
    public const double AutoApplyScore = 0.60;

    private void BuildColumns()
    {
        Columns.Clear();
        if (_preview is null)
            return;

        foreach (var column in ColumnDetector.Detect(_preview, FirstRowIsHeader))
        {
            Columns.Add(new ColumnSetting
            {
                Letter = column.Letter,
                Header = column.Header,
                Role = column.Role,
                Sample = column.Sample
            });
        }

        if (!Columns.Any(c => c.Role == ColumnRole.Phone))
            Error = "Утасны дугаартай багана автоматаар олдсонгүй — доороос гараар сонгоно уу.";
    }

    private void BuildPreviewTable()
    {
        var table = new DataTable();
        if (_preview is null)
        {
            PreviewRows = null;
            return;
        }

        // "#" shows the sheet row number. With FirstRow 3 the rows read 3, 4, 5, and so on.
        table.Columns.Add("#", typeof(int));
        foreach (var header in _preview.Columns)
            table.Columns.Add(header, typeof(string));

        var number = _preview.FirstRow;
        foreach (var row in _preview.Rows)
        {
            // One extra slot is needed for the "#" column.
            var values = new object[_preview.Columns.Count + 1];
            values[0] = number++;
            for (var i = 0; i < _preview.Columns.Count; i++)
                values[i + 1] = i < row.Count ? row[i] : string.Empty;

            table.Rows.Add(values);
        }

        PreviewRows = table.DefaultView;
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (SelectedSheet is null)
            return;

        var mappings = Columns
            .Where(c => c.Role != ColumnRole.Ignore)
            .Select(c => new ColumnMapping(c.Letter, c.Role, string.IsNullOrWhiteSpace(c.Header) ? null : c.Header))
            .ToList();

        var options = new ImportOptions
        {
            SheetName = SelectedSheet,
            FirstRowIsHeader = FirstRowIsHeader,
            StartRow = StartRow,
            EndRow = EndRow,
            Mappings = mappings
        };

        // Validation runs before IsBusy is set, so a rejected setup never shows the busy state.
        var problems = options.Validate().ToList();
        if (problems.Count > 0)
        {
            Error = string.Join(" ", problems);
            return;
        }

        IsBusy = true;
        try
        {
            // The import runs off the UI thread. Result and Mappings are set before
            // CloseRequested, so a handler reading them sees this import.
            Result = await Task.Run(() => _importer.Import(_path!, options));
            Mappings = mappings;
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            // On failure the window stays open, Result keeps its previous value and Mappings is
            // not updated.
            Error = ex.Message;
        }
        finally
        {
            // This runs on success and on failure alike, so the busy state cannot stick.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
