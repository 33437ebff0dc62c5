namespace Zenveza.Sms.Core.Contacts;

/// <summary>Excel-ийн нэг баганыг загварын талбартай холбоно.</summary>
public sealed record ColumnMapping(string Column, ColumnRole Role, string? Header = null)
{
    /// <summary>
    /// Falls back to the column letter when no header name is set.
    /// </summary>
    public string PlaceholderName => string.IsNullOrWhiteSpace(Header) ? Column : Header!;
}
