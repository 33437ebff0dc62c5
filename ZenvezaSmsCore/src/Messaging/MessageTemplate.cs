using System.Text.RegularExpressions;
using Zenveza.Sms.Core.Contacts;

namespace Zenveza.Sms.Core.Messaging;

/// <summary>
/// Зурвасын загвар: <c>[FirstName]</c>, <c>[Phone]</c> гэх мэт орлуулагчийг
/// контактын талбаруудаар солино. Талбар дутуу контактуудыг илгээхийн өмнө илрүүлэх боломжтой.
/// </summary>
public sealed partial class MessageTemplate
{
    public MessageTemplate(string text)
    {
        Text = text ?? string.Empty;
    }

    /// <summary>
    /// Placeholder names are 1 to 64 characters on one line with no nested brackets. Longer or
    /// multi-line bracket text is left as plain text.
    /// </summary>
    [GeneratedRegex(@"\[([^\[\]\r\n]{1,64})\]")]
    private static partial Regex PlaceholderRegex();

    public string Text { get; }

    /// <summary>Загварт дурдагдсан талбарууд, гарсан дарааллаар, давхардалгүй.</summary>
    public IReadOnlyList<string> Placeholders =>
        PlaceholderRegex().Matches(Text)
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Загварт байгаа ч энэ контактын талбаруудад байхгүй нэрс.</summary>
    public IReadOnlyList<string> MissingFields(Contact contact) =>
        Placeholders.Where(p => !contact.Fields.ContainsKey(p)).ToList();

    public string Render(Contact contact, RenderOptions? options = null)
    {
        options ??= new RenderOptions();
        var substituted = PlaceholderRegex().Replace(Text, m =>
            contact.Fields.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

        substituted = substituted.Trim();

        // Transliteration runs after substitution, so field values are converted too.
        return options.Transliterate ? Transliterator.ToLatin(substituted) : substituted;
    }
}
