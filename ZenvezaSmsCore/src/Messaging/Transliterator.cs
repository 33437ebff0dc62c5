using System.Text;

namespace Zenveza.Sms.Core.Messaging;

/// <summary>Монгол кирилл бичгийг латин үсэгт хөрвүүлж, SMS-ийг GSM-7-д багтаана.</summary>
public static class Transliterator
{
    private static readonly Dictionary<char, string> Latin = new()
    {
        ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "ye", ['ё'] = "yo",
        ['ж'] = "j", ['з'] = "z", ['и'] = "i", ['й'] = "i", ['к'] = "k", ['л'] = "l", ['м'] = "m",
        ['н'] = "n", ['о'] = "o", ['ө'] = "u", ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t",
        ['у'] = "u", ['ү'] = "u", ['ф'] = "f", ['х'] = "h", ['ц'] = "ts", ['ч'] = "ch", ['ш'] = "sh",
        ['щ'] = "sh", ['ъ'] = "", ['ы'] = "y", ['ь'] = "i", ['э'] = "e", ['ю'] = "yu", ['я'] = "ya",
    };

    /// <summary>Кирилл үсгийг латинаар солино; бусад тэмдэгт хэвээр үлдэнэ.</summary>
    public static string ToLatin(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (!Latin.TryGetValue(char.ToLowerInvariant(c), out var latin))
            {
                sb.Append(c);
                continue;
            }
            if (!char.IsUpper(c) || latin.Length == 0)
            {
                sb.Append(latin);
                continue;
            }
            // "Ч" becomes "Ch" inside a word, but "CH" when the word is written in capitals.
            var allCaps = (i + 1 < text.Length && char.IsUpper(text[i + 1])) || (i > 0 && char.IsUpper(text[i - 1]));
            sb.Append(allCaps ? latin.ToUpperInvariant() : char.ToUpperInvariant(latin[0]) + latin[1..]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Хуучин монгол фонтоор бичсэн текстийг засна: тэдгээр фонт Ө/ө, Ү/ү-г Є/є, Ї/ї-ийн байрлалд
    /// хадгалдаг.
    /// </summary>
    public static string FixLegacyEncoding(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        return text.Replace('Є', 'Ө').Replace('є', 'ө').Replace('Ї', 'Ү').Replace('ї', 'ү');
    }
}
