/*
 * Decides whether text can go as GSM 7-bit, where every character is in the basic or extension
 * table, or must go as UCS-2, and counts its units. Build then turns that count into segments and
 * leftover room. SplitIntoSingleMessages reuses Analyze to pack words into pieces that each fit
 * one message.
 */
namespace Zenveza.Sms.Core.Messaging;

/// <summary>Текстийн SMS кодчилол, нэгжийн тоо, хэсгийн тоо ба үлдсэн багтаамж.</summary>
public readonly record struct SmsInfo(SmsCoding Coding, int Units, int Segments, int PerSegment, int Remaining)
{
    public int SingleLimit => Coding == SmsCoding.Gsm7 ? SmsEncoding.Gsm7Single : SmsEncoding.Ucs2Single;

    /// <summary>
    /// A single message shows units over the one-message limit, and a longer one shows units over
    /// total capacity: 200 GSM units print as 200/306 · 2 SMS · GSM-7.
    /// </summary>
    public override string ToString() =>
        $"{Units}/{(Segments <= 1 ? SingleLimit : PerSegment * Segments)} · {Segments} SMS · {(Coding == SmsCoding.Gsm7 ? "GSM-7" : "Unicode")}";
}

/// <summary>SMS-н шинж тэмдэг, хэсгийн тооцоо (GSM 03.38 + Unicode).</summary>
public static class SmsEncoding
{
    public const int Gsm7Single = 160;
    public const int Gsm7Multi = 153;
    public const int Ucs2Single = 70;
    public const int Ucs2Multi = 67;

    /// <summary>GSM 7-bit үндсэн тэмдэгтийн багц (3GPP TS 23.038).</summary>
    private const string BasicSet =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡" +
        "ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>GSM 7-bit өргөтгөлийн тэмдэгтүүд — тус бүр 2 unit эзэлнэ.</summary>
    private const string ExtensionSet = "^{}\\[~]|€\f";

    private static readonly HashSet<char> Basic = new(BasicSet);
    private static readonly HashSet<char> Extension = new(ExtensionSet);

    public static bool IsGsm7(string text) => text.All(c => Basic.Contains(c) || Extension.Contains(c));

    public static SmsInfo Analyze(string text)
    {
        text ??= string.Empty;
        if (IsGsm7(text))
        {
            var units = text.Sum(c => Extension.Contains(c) ? 2 : 1);
            return Build(SmsCoding.Gsm7, units, Gsm7Single, Gsm7Multi);
        }
        return Build(SmsCoding.Ucs2, text.Length, Ucs2Single, Ucs2Multi);
    }

    private static SmsInfo Build(SmsCoding coding, int units, int single, int multi)
    {
        // Up to the single limit the text is one message, or zero messages when empty; Remaining
        // is measured against that limit, so empty GSM text leaves 160.
        if (units <= single)
            return new SmsInfo(coding, units, units == 0 ? 0 : 1, single, single - units);

        // Ceiling division over the smaller multipart size: 200 GSM units give (200+152)/153 = 2
        // segments and 306 − 200 = 106 remaining.
        var segments = (units + multi - 1) / multi;
        return new SmsInfo(coding, units, segments, multi, segments * multi - units);
    }

    /// <summary>
    /// Урт текстийг үгийн хилээр, тус бүр нэг SMS-д багтах хэсгүүдэд хуваана.
    /// </summary>
    public static IReadOnlyList<string> SplitIntoSingleMessages(string text)
    {
        text = text.Trim();
        // The limit comes from the whole text's coding, so every piece is held to it even if that
        // piece alone would be GSM-7.
        var single = IsGsm7(text) ? Gsm7Single : Ucs2Single;

        if (Analyze(text).Units <= single)
            return [text];

        var parts = new List<string>();
        var current = new System.Text.StringBuilder();

        // Splits on spaces only, so runs of spaces collapse and line breaks stay inside words;
        // words are packed greedily until the next would overflow.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;

            if (Analyze(candidate).Units <= single)
            {
                if (current.Length > 0)
                    current.Append(' ');
                current.Append(word);
                continue;
            }

            if (current.Length > 0)
            {
                parts.Add(current.ToString());
                current.Clear();
            }

            // Single тэмдэгтээс урт үг бол тэмдэгтээр ялгана.
            var rest = word;
            // A word longer than one message is cut into the longest prefixes that fit, shrinking
            // take one character at a time because extension characters cost 2 units; the tail
            // starts the next piece.
            while (Analyze(rest).Units > single)
            {
                var take = Math.Min(single, rest.Length);
                while (Analyze(rest[..take]).Units > single)
                    take--;

                parts.Add(rest[..take]);
                rest = rest[take..];
            }

            current.Append(rest);
        }

        if (current.Length > 0)
            parts.Add(current.ToString());

        return parts;
    }
}
