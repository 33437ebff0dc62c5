/*
 * Backs an editable blacklist of phone numbers whose contents mirror the settings store. The
 * constructor loads the stored list sorted into Numbers, and a filtered view over it is refreshed
 * whenever the search text changes. Adding, importing and removing all change Numbers first, then
 * call Persist, which writes a sorted copy back to settings and saves. Export writes Numbers as
 * they stand, one per line.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>
/// "Дугаар хориглох" — хар жагсаалтын дэлгэрэнгүй меню. Дугаар нэмэх / устгах / шүүх,
/// файлаас импорт / файл руу экспорт. Жагсаалт <see cref="AppSettings.Blacklist"/>-д хадгалагдана.
/// </summary>
public sealed partial class BlacklistViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly DialogService _dialogs;

    public ObservableCollection<string> Numbers { get; } = new();

    public BlacklistViewModel(ISettingsStore settings, DialogService dialogs)
    {
        _settings = settings;
        _dialogs = dialogs;

        foreach (var number in settings.Current.Blacklist.OrderBy(n => n))
            Numbers.Add(number);

        NumbersView = CollectionViewSource.GetDefaultView(Numbers);
        // An empty or whitespace search shows every number; otherwise the match is an ordinal,
        // case-sensitive substring test against the trimmed text.
        NumbersView.Filter = o => string.IsNullOrWhiteSpace(SearchText)
            || ((string)o).Contains(SearchText.Trim(), StringComparison.Ordinal);
    }

    public ICollectionView NumbersView { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string newNumber = string.Empty;

    [ObservableProperty] private string searchText = string.Empty;

    private bool CanAdd() => !string.IsNullOrWhiteSpace(NewNumber);

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        // One input can yield several numbers, so pasting a list adds them all at once.
        var parsed = PhoneNumber.ParseMany(NewNumber);
        if (parsed.Count == 0)
        {
            _dialogs.Warning("Хар жагсаалт", "Зөв утасны дугаар оруулна уу (8 оронтой).");
            return;
        }

        var added = AddRange(parsed);
        // Clearing the field also disables Add until new text is typed.
        NewNumber = string.Empty;
        _dialogs.Info("Хар жагсаалт", $"{added} дугаар нэмэгдлээ.");
    }

    [RelayCommand]
    private void Remove(System.Collections.IList? selected)
    {
        if (selected is null || selected.Count == 0) return;
        // The selection is copied before removing, so the loop does not walk a list that may
        // change as items leave Numbers.
        foreach (var number in selected.OfType<string>().ToList())
            Numbers.Remove(number);
        Persist();
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        var dialog = new OpenFileDialog { Filter = "Текст/CSV|*.txt;*.csv|Бүх файл|*.*" };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var text = await File.ReadAllTextAsync(dialog.FileName);
            var added = AddRange(PhoneNumber.ParseMany(text));
            _dialogs.Info("Хар жагсаалт", $"{added} шинэ дугаар нэмэгдлээ.");
        }
        catch (IOException ex)
        {
            await _dialogs.AlertAsync("Файл уншиж чадсангүй", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        var dialog = new SaveFileDialog { Filter = "Текст|*.txt", FileName = "blacklist.txt" };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // This writes the full collection, not the filtered view, so an active search does not
            // limit the export.
            await File.WriteAllLinesAsync(dialog.FileName, Numbers);
            _dialogs.Success("Хар жагсаалт", $"{Numbers.Count} дугаар хадгалагдлаа.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialogs.AlertAsync("Экспорт амжилтгүй", ex.Message);
        }
    }

    /// <summary>Өгөгдсөн дугааруудыг жагсаалтад хавсралтаар нэмж, нийт шинээр нэмэгдсэн тоог буцаана.</summary>
    private int AddRange(IEnumerable<string> numbers)
    {
        var existing = Numbers.ToHashSet(StringComparer.Ordinal);
        var added = 0;
        // HashSet.Add returns false for a number already present, which skips existing entries and
        // repeats within the input. For example, with Numbers holding A and input A, B, B, only B
        // is added and 1 is returned.
        foreach (var number in numbers.Where(existing.Add))
        {
            Numbers.Add(number);
            added++;
        }
        // This runs even when nothing was added. New entries sit unsorted at the end of Numbers,
        // while the saved copy is sorted.
        Persist();
        return added;
    }

    private void Persist()
    {
        _settings.Current.Blacklist = Numbers.OrderBy(n => n).ToList();
        _settings.Save();
    }

    /// <summary>
    /// The view does not re-run its filter on its own, so it is refreshed here.
    /// </summary>
    partial void OnSearchTextChanged(string value) => NumbersView.Refresh();
}
