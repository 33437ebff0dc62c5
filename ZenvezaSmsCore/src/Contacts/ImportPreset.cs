namespace Zenveza.Sms.Core.Contacts;

/// <summary>Баганын үүрэг.</summary>
public enum ColumnRole
{
    /// <summary>
    /// Ignore is the zero value, so a new column rule has no role until one is set.
    /// </summary>
    Ignore = 0,
    Phone = 1,
    Text = 2,
    Number = 3
}

/// <summary>Нэг пресетийн баганын дүрэм.</summary>
/// <param name="Column">Файлын баганын үсэг (A, B, ...).</param>
/// <param name="Role">Баганын төрөл.</param>
/// <param name="Header">Файлын толгой мөрийн нэр; толгой мөртэй файлд баганыг үүгээр хайна. Толгой мөргүй файлд хоосон.</param>
public sealed record PresetColumn(string Column, ColumnRole Role, string? Header = null);

/// <summary>Файлын баганын тохиргоог нэрээр нь хадгалсан пресет.</summary>
public sealed class ImportPreset
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    /// <summary>Эхний мөр бол баганын нэр.</summary>
    public bool FirstRowIsHeader { get; set; } = true;

    public List<PresetColumn> Columns { get; set; } = [];

    /// <summary>Пресеттэй хамт хадгалах мессежийн загвар.</summary>
    public string MessageTemplate { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public override string ToString() => Name;
}

/// <summary>Сонгосон файлд пресет хэр тохирохын үнэлгээ.</summary>
/// <param name="Score">Тохирох оноо (0..1). Тохирохгүй бол 0.</param>
public sealed record PresetMatch(ImportPreset Preset, double Score)
{
    /// <summary>Жагсаалтад харуулах мөр.</summary>
    public string Display => $"{Preset.Name} ({Score:P0} таарсан)";
}

/// <summary>Пресетийг файлын багануудтай тааруулах.</summary>
public static class PresetMatcher
{
    /// <summary>Пресетүүдийг файлд тохирох оноогоор эрэмбэлж, доод онооноос бага оноотойг хасна.</summary>
    public static IReadOnlyList<PresetMatch> Rank(IEnumerable<ImportPreset> presets, IReadOnlyList<string> headerRow, int columnCount, double minScore = 0.01)
        => presets.Select(p => new PresetMatch(p, Score(p, headerRow, columnCount)))
            .Where(m => m.Score >= minScore)
            .OrderByDescending(m => m.Score)
            .ThenByDescending(m => m.Preset.UpdatedAt)
            .ToList();

    /// <summary>Пресет файлд хэр тохирохыг 0..1 хооронд үнэлнэ.
    /// Толгой мөртэй бол баганын нэрээр, үгүй бол баганын тоогоор шалгана.</summary>
    public static double Score(ImportPreset preset, IReadOnlyList<string> headerRow, int columnCount)
    {
        // Only columns with a role count; a preset whose columns are all ignored scores 0 and
        // drops out of Rank.
        var roleful = preset.Columns.Where(c => c.Role != ColumnRole.Ignore).ToList();
        if (roleful.Count == 0)
        {
            return 0;
        }

        // Blank header cells are dropped, so a headerless or empty first row leaves this set empty
        // and falls back to the column-count check.
        var sheetHeaders = headerRow.Select(Normalize).Where(h => h.Length > 0).ToHashSet();
        var definedRoleful = roleful.Where(c => !string.IsNullOrWhiteSpace(c.Header)).ToList();
        if (preset.FirstRowIsHeader && definedRoleful.Count > 0 && sheetHeaders.Count > 0)
        {
            // Толгой мөртэй файлд баганын нэрсийн давхцлаар үнэлнэ.
            var headerCoverage = definedRoleful.Count(c => sheetHeaders.Contains(Normalize(c.Header!))) / (double)definedRoleful.Count;
            var definedHeaders = preset.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Header)).Select(c => Normalize(c.Header!)).ToHashSet();
            // Jaccard overlap over all named columns, including ignored ones. Example: 3 preset
            // names and 4 sheet names sharing 3 give 3/4 = 0.75.
            var nameOverlap = definedHeaders.Intersect(sheetHeaders).Count() / (double)Math.Max(1, definedHeaders.Union(sheetHeaders).Count());
            // Weighted 80/20. Coverage 1.0 with overlap 0.75 gives 0.8 + 0.15 = 0.95.
            return Math.Round(headerCoverage * 0.8 + nameOverlap * 0.2, 3);
        }

        // Нэрээр тааруулах боломжгүй бол пресетийн баганууд файлд багтаж байгаа эсэхийг л шалгана.
        var maxIndex = roleful.Max(c => ContactImporter.ColumnIndex(c.Column));
        // A fit by column count alone scores a fixed 0.5, so any header match of at least 0.5
        // ranks above it.
        return maxIndex <= columnCount ? 0.5 : 0;
    }

    /// <summary>Пресетийн баганын дүрмийг файлын баганын үсэгтэй холбоно.
    /// Толгой мөртэй файлд баганыг нэрээр нь, толгой мөргүй файлд хадгалсан үсгээр нь олно.</summary>
    public static IReadOnlyDictionary<string, PresetColumn> Apply(ImportPreset preset, IReadOnlyList<string> headerRow, IReadOnlyList<string> columnLetters)
    {
        var map = new Dictionary<string, PresetColumn>(StringComparer.OrdinalIgnoreCase);
        // Plain Dictionary is enough here because keys are already upper-cased by Normalize.
        var headerIndex = new Dictionary<string, int>();
        for (var i = 0; i < headerRow.Count; i++)
        {
            var h = Normalize(headerRow[i]);
            if (h.Length > 0)
            {
                // TryAdd keeps the first column when a header name repeats.
                headerIndex.TryAdd(h, i);
            }
        }

        foreach (var c in preset.Columns.Where(c => c.Role != ColumnRole.Ignore))
        {
            string? letter = null;
            if (preset.FirstRowIsHeader && !string.IsNullOrWhiteSpace(c.Header)
                && headerIndex.TryGetValue(Normalize(c.Header!), out var found))
            {
                // The index is zero-based and ColumnLetter takes a one-based column, hence the +1.
                letter = ContactImporter.ColumnLetter(found + 1);
            }
            else if (!preset.FirstRowIsHeader || string.IsNullOrWhiteSpace(c.Header))
            {
                // Нэргүй баганыг хадгалсан үсгээр нь авна.
                letter = c.Column;
            }

            // A rule whose named header is missing from the sheet leaves letter null and is
            // skipped, not placed at its saved letter.
            if (letter is not null && columnLetters.Contains(letter, StringComparer.OrdinalIgnoreCase))
            {
                // If two rules resolve to the same letter, the first rule wins.
                map.TryAdd(letter, c with { Column = letter });
            }
        }

        return map;
    }

    /// <summary>
    /// Runs of whitespace collapse to one space and case is ignored, so "Phone  no" matches "PHONE
    /// NO".
    /// </summary>
    private static string Normalize(string s) => string.Join(' ', (s ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
