// Stand-in for the GSMComm library, which NuGet does not serve: the GSM 7-bit default alphabet
// (3GPP TS 23.038) used to count, split and type text-mode messages.

namespace GsmComm.PduConverter;

/// <summary>GSM 7-bit default alphabet: unit counts and conversion to and from alphabet codes.</summary>
internal static class GsmAlphabet
{
    /// <summary>The 128 basic characters, indexed by their code; code 0x1B (escape) is a placeholder.</summary>
    private const string Basic =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>Extension characters, each sent as escape plus a code, so each takes 2 units.</summary>
    private const string Extension = "\f^{}\\[~]|€";

    /// <summary>Codes that text entry treats as control characters (backspace, Ctrl-Z, escape).</summary>
    private static readonly byte[] ControlCodes = [0x08, 0x1A, 0x1B];

    /// <summary>Units a character takes in a 7-bit message.</summary>
    public static int Units(char c) => Extension.Contains(c) ? 2 : 1;

    /// <summary>
    /// Converts text to alphabet codes for typing after AT+CMGS with AT+CSCS="GSM". Characters
    /// whose code is a text-entry control character cannot be typed and are refused.
    /// </summary>
    public static byte[] Encode(string text)
    {
        var codes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            int code = Basic.IndexOf(text[i]);
            if (code < 0 || ControlCodes.Contains((byte)code))
                throw new ArgumentException(
                    $"\"{text[i]}\" тэмдэгтийг модемын текст горимд илгээх боломжгүй.", nameof(text));
            codes[i] = (byte)code;
        }
        return codes;
    }

    /// <summary>Converts a modem string read with AT+CSCS="GSM" (one char per code) to text.</summary>
    public static string Decode(string codes) =>
        new(codes.Select(c => c < Basic.Length ? Basic[c] : c).ToArray());
}
