using System.Text.RegularExpressions;

namespace Zenveza.Sms.Core.Contacts;

/// <summary>Утасны дугаарыг дотоодын хэлбэрт оруулах.</summary>
public static partial class PhoneNumber
{
    /// <summary>Монголын улсын код.</summary>
    public const string MongoliaCountryCode = "976";

    /// <summary>Дотоодын утасны урт.</summary>
    public const int LocalLength = 8;

    /// <summary>Дугаарыг 8 оронтой дотоодын хэлбэрт оруулна. Зөв дугаар биш бол null.</summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Огноо шиг утгыг дугаар гэж үзэхгүй.
        if (DateLike().IsMatch(raw.Trim()))
        {
            return null;
        }

        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (char.IsAsciiDigit(ch))
            {
                sb.Append(ch);
            }
            else if (ch is not (' ' or '(' or ')' or '-' or '.' or '+' or '\u00A0'))
            {
                // Тоо болон зөвшөөрөгдсөн тусгаарлагчаас өөр тэмдэгт байвал дугаар биш.
                return null;
            }
        }

        var digits = sb.ToString();

        // Тоон нүднээс ".0" төгсгөлтэй уншигдсан утгыг засна.
        if (raw.Trim().EndsWith(".0", StringComparison.Ordinal) && digits.Length == LocalLength + 1)
        {
            digits = digits[..LocalLength];
        }

        // Улсын кодтой дугаараас кодыг хасна.
        if (digits.Length == LocalLength + MongoliaCountryCode.Length && digits.StartsWith(MongoliaCountryCode, StringComparison.Ordinal))
        {
            digits = digits[MongoliaCountryCode.Length..];
        }
        else if (digits.Length == 13 && digits.StartsWith("00" + MongoliaCountryCode, StringComparison.Ordinal))
        {
            digits = digits[5..];
        }

        // Only 8-digit numbers whose first digit is 5 to 9 are accepted as mobile numbers.
        if (digits.Length == LocalLength && digits[0] is >= '5' and <= '9')
        {
            return digits;
        }

        return null;
    }

    /// <summary>Огноо шиг утгыг таних regex.</summary>
    [GeneratedRegex(@"^\d{4}[-./]\d{1,2}[-./]\d{1,2}$|^\d{1,2}[-./]\d{1,2}[-./]\d{4}$")]
    private static partial Regex DateLike();

    /// <summary>Өгөгдсөн утга зөв утасны дугаар эсэхийг шалгана.</summary>
    public static bool IsValid(string? raw) => Normalize(raw) is not null;

    /// <summary>Текстээс олон дугаар задална (мөр, таслал, цэгтэй таслал, таб, зайгаар тусгаарласан). Давхардлыг хасна.</summary>
    public static IReadOnlyList<string> ParseMany(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Space is a separator here, so a number written with internal spaces is split into parts
        // and each part is rejected.
        var parts = text.Split(['\r', '\n', ',', ';', '\t', ' '], StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in parts)
        {
            var normalized = Normalize(part);
            // Duplicates are compared after normalising, so "+97699112233" and "99112233" count
            // once; the first occurrence keeps its position.
            if (normalized is not null && seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    /// <summary>Дотоодын дугаарын урд улсын кодыг залгана (976XXXXXXXX).</summary>
    public static string ToInternational(string localNumber, string countryCode = MongoliaCountryCode)
        => countryCode + localNumber;
}
