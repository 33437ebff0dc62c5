namespace Zenveza.Sms.Core.Contacts;

/// <summary>One preview column with its header, a sample value and the role guessed from its data.</summary>
public sealed record DetectedColumn(string Letter, string Header, ColumnRole Role, string Sample);

/// <summary>Guesses the header row and the column roles of a sheet preview.</summary>
public static class ColumnDetector
{
    /// <summary>
    /// True when the first row holds column names: every non-blank cell is text that is neither a
    /// phone nor a number, while some row below holds a phone or a number.
    /// </summary>
    public static bool LooksLikeHeader(SheetPreview preview)
    {
        if (preview.Rows.Count < 2) return false;
        var first = preview.Rows[0].Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        return first.Count > 0
            && !first.Any(IsPhoneOrNumber)
            && preview.Rows.Skip(1).Any(row => row.Any(IsPhoneOrNumber));
    }

    /// <summary>
    /// One result per column letter. A column is Phone when more than half of its non-blank data
    /// cells are valid phones, else Number when more than half are numbers, else Text; Ignore when
    /// it has no data.
    /// </summary>
    public static IReadOnlyList<DetectedColumn> Detect(SheetPreview preview, bool firstRowIsHeader)
    {
        var data = firstRowIsHeader ? preview.Rows.Skip(1).ToList() : preview.Rows.ToList();
        var result = new List<DetectedColumn>(preview.Columns.Count);
        for (var i = 0; i < preview.Columns.Count; i++)
        {
            var header = firstRowIsHeader && preview.Rows.Count > 0 && i < preview.Rows[0].Count
                ? preview.Rows[0][i].Trim()
                : string.Empty;
            var values = data.Where(row => i < row.Count && !string.IsNullOrWhiteSpace(row[i]))
                .Select(row => row[i].Trim())
                .ToList();

            // Phone is checked before Number because an 8-digit phone also parses as a number.
            var role = values.Count == 0 ? ColumnRole.Ignore
                : values.Count(v => PhoneNumber.Normalize(v) is not null) * 2 > values.Count ? ColumnRole.Phone
                : values.Count(v => ContactImporter.TryParseNumber(v, out _)) * 2 > values.Count ? ColumnRole.Number
                : ColumnRole.Text;
            result.Add(new DetectedColumn(preview.Columns[i], header, role, values.FirstOrDefault() ?? string.Empty));
        }
        return result;
    }

    private static bool IsPhoneOrNumber(string cell) =>
        PhoneNumber.Normalize(cell) is not null || ContactImporter.TryParseNumber(cell, out _);
}
