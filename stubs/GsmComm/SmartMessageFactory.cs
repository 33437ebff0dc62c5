// Stand-in for the GSMComm library, which NuGet does not serve: splits a text into the PDUs of
// one SMS, joined by a concatenation header when it takes several parts.

namespace GsmComm.PduConverter.SmartMessaging;

/// <summary>Builds outgoing messages.</summary>
public static class SmartMessageFactory
{
    /// <summary>
    /// Returns the text as one PDU when it fits one SMS (160 GSM units or 70 UCS-2 chars),
    /// otherwise as parts of at most 153 GSM units or 67 UCS-2 chars, each with a concatenation
    /// header that shares one reference number.
    /// </summary>
    public static SmsSubmitPdu[] CreateConcatTextMessage(string text, bool unicode, string destination)
    {
        Func<char, int> units = unicode ? _ => 1 : GsmAlphabet.Units;
        int single = unicode ? 70 : 160;
        int multi = unicode ? 67 : 153;

        if (text.Sum(units) <= single)
            return [new SmsSubmitPdu(text, unicode, destination)];

        var texts = new List<string>();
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

            texts.Add(text[start..end]);
            start = end;
        }

        // Header length 5, then IEI 00 (8-bit reference), its length 3, reference, count, number.
        byte reference = (byte)Random.Shared.Next(256);
        return texts.Select((part, i) => new SmsSubmitPdu(part, unicode, destination,
            [0x05, 0x00, 0x03, reference, (byte)texts.Count, (byte)(i + 1)])).ToArray();
    }
}
