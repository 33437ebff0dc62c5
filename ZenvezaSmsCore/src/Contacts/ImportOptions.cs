namespace Zenveza.Sms.Core.Contacts;

/// <summary>Excel → загвар импортлох тохиргоо.</summary>
public sealed record ImportOptions
{
    public required string SheetName { get; init; }

    /// <summary>Эхний мөр баганын нэр үү? True бол дата болж орохгүй.</summary>
    public bool FirstRowIsHeader { get; init; } = true;

    /// <summary>1-ээс эхэлсэн мөрийн дугаарын хязгаар.</summary>
    public int StartRow { get; init; } = 1;
    public int? EndRow { get; init; }

    /// <summary>
    /// Must contain at least one Phone mapping, and the column letters must be unique.
    /// </summary>
    public required IReadOnlyList<ColumnMapping> Mappings { get; init; }

    /// <summary>
    /// The messages are produced lazily, and an empty sequence means the options are valid.
    /// </summary>
    public IEnumerable<string> Validate()
    {
        if (string.IsNullOrWhiteSpace(SheetName)) yield return "Sheet сонгоно уу.";
        if (StartRow < 1) yield return "Эхлэх мөр 1-ээс их байх ёстой.";
        // EndRow may be left null; when it is set, it must be at least StartRow.
        if (EndRow is { } end && end < StartRow) yield return "Дуусах мөр эхлэх мөрөөс бага байна.";
        if (!Mappings.Any(m => m.Role == ColumnRole.Phone)) yield return "Утасны дугаартай баганыг сонгоно уу.";
    }
}
