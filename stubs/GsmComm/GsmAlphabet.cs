// Stand-in for the GSMComm library, which NuGet does not serve: the GSM 7-bit default alphabet
// (3GPP TS 23.038) used to count, split and pack PDU-mode messages.

namespace GsmComm.PduConverter;

/// <summary>GSM 7-bit default alphabet: unit counts, septets packed into octets, and decoding.</summary>
internal static class GsmAlphabet
{
    /// <summary>The 128 basic characters, indexed by their code; code 0x1B (escape) is a placeholder.</summary>
    private const string Basic =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>Extension characters, each sent as escape plus a code, so each takes 2 units.</summary>
    private const string Extension = "\f^{}\\[~]|€";

    /// <summary>The extension table's code of each character in <see cref="Extension"/>.</summary>
    private static readonly byte[] ExtensionCodes = [0x0A, 0x14, 0x28, 0x29, 0x2F, 0x3C, 0x3D, 0x3E, 0x40, 0x65];

    private const byte Escape = 0x1B;

    /// <summary>Units a character takes in a 7-bit message.</summary>
    public static int Units(char c) => Extension.Contains(c) ? 2 : 1;

    /// <summary>Converts text to septets; an extension character becomes escape plus its code.</summary>
    public static byte[] ToSeptets(string text)
    {
        var septets = new List<byte>(text.Length);
        foreach (char c in text)
        {
            int extension = Extension.IndexOf(c);
            if (extension >= 0)
            {
                septets.Add(Escape);
                septets.Add(ExtensionCodes[extension]);
                continue;
            }
            int code = Basic.IndexOf(c);
            if (code < 0)
                throw new ArgumentException($"\"{c}\" тэмдэгт GSM цагаан толгойд байхгүй.", nameof(text));
            septets.Add((byte)code);
        }
        return septets.ToArray();
    }

    /// <summary>
    /// Packs septets into octets, least significant bit first, after <paramref name="fillBits"/>
    /// zero bits that bring the text to a septet boundary after a user-data header.
    /// </summary>
    public static byte[] Pack(byte[] septets, int fillBits)
    {
        var octets = new byte[(fillBits + septets.Length * 7 + 7) / 8];
        for (int i = 0; i < septets.Length; i++)
        {
            int bit = fillBits + i * 7;
            int shifted = septets[i] << (bit % 8);
            octets[bit / 8] |= (byte)shifted;
            if (shifted > 0xFF)
                octets[bit / 8 + 1] |= (byte)(shifted >> 8);
        }
        return octets;
    }

    /// <summary>Converts a modem string read with AT+CSCS="GSM" (one char per code) to text.</summary>
    public static string Decode(string codes) =>
        new(codes.Select(c => c < Basic.Length ? Basic[c] : c).ToArray());
}
