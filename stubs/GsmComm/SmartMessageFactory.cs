// Stand-in for the GSMComm library, which NuGet does not serve: splits a text into the SMS parts
// that are each sent on their own in text mode.

namespace GsmComm.PduConverter.SmartMessaging;

/// <summary>Builds outgoing messages.</summary>
public static class SmartMessageFactory
{
    /// <summary>
    /// Returns the text as one part when it fits one SMS (160 GSM units or 70 UCS-2 chars),
    /// otherwise as parts of at most 153 GSM units or 67 UCS-2 chars.
    /// </summary>
    public static SmsSubmitPdu[] CreateConcatTextMessage(string text, bool unicode, string destination)
    {
        Func<char, int> units = unicode ? _ => 1 : GsmAlphabet.Units;
        int single = unicode ? 70 : 160;
        int multi = unicode ? 67 : 153;

        if (text.Sum(units) <= single)
            return [new SmsSubmitPdu(text, unicode, destination)];

        var parts = new List<SmsSubmitPdu>();
        int start = 0;
        while (start < text.Length)
        {
            int end = start;
            int used = 0;
            while (end < text.Length && used + units(text[end]) <= multi)
                used += units(text[end++]);

            // A surrogate pair is kept in one part.
            if (end < text.Length && char.IsHighSurrogate(text[end - 1]))
                end--;

            parts.Add(new SmsSubmitPdu(text[start..end], unicode, destination));
            start = end;
        }
        return parts.ToArray();
    }
}
