// Stand-in for the GSMComm library, which NuGet does not serve: one outgoing SMS part as the
// SMS-SUBMIT TPDU (3GPP TS 23.040) that the modem sends in PDU mode.

using System.Text;

namespace GsmComm.PduConverter;

/// <summary>One outgoing SMS: its SMS-SUBMIT TPDU, without the service centre address.</summary>
public sealed class SmsSubmitPdu
{
    /// <param name="text">Text of this part.</param>
    /// <param name="unicode">True to send as UCS-2, false as GSM 7-bit.</param>
    /// <param name="destination">Destination phone number, with or without a leading '+'.</param>
    /// <param name="header">User-data header, including its length octet, or null for none.</param>
    internal SmsSubmitPdu(string text, bool unicode, string destination, byte[]? header = null)
    {
        header ??= [];
        byte[] body;
        int userDataLength;
        if (unicode)
        {
            body = Encoding.BigEndianUnicode.GetBytes(text);
            userDataLength = header.Length + body.Length;
        }
        else
        {
            // The header takes whole septets; the fill bits lead the text to the next boundary.
            int headerSeptets = (header.Length * 8 + 6) / 7;
            byte[] septets = GsmAlphabet.ToSeptets(text);
            body = GsmAlphabet.Pack(septets, headerSeptets * 7 - header.Length * 8);
            userDataLength = headerSeptets + septets.Length;
        }

        var tpdu = new List<byte>
        {
            // SMS-SUBMIT with a relative validity period, plus the user-data-header indicator.
            (byte)(header.Length > 0 ? 0x51 : 0x11),
            0x00, // message reference, set by the modem
        };
        tpdu.AddRange(Address(destination));
        tpdu.Add(0x00); // protocol identifier
        tpdu.Add((byte)(unicode ? 0x08 : 0x00)); // data coding scheme
        tpdu.Add(0xA7); // validity: 24 hours
        tpdu.Add((byte)userDataLength);
        tpdu.AddRange(header);
        tpdu.AddRange(body);
        Tpdu = tpdu.ToArray();
    }

    /// <summary>The TPDU octets, as AT+CMGS counts and sends them.</summary>
    internal byte[] Tpdu { get; }

    /// <summary>Digit count, type of number and the digits as swapped semi-octets with an F filler.</summary>
    private static byte[] Address(string number)
    {
        bool international = number.StartsWith('+');
        string digits = international ? number[1..] : number;
        var address = new List<byte> { (byte)digits.Length, (byte)(international ? 0x91 : 0x81) };
        for (int i = 0; i < digits.Length; i += 2)
        {
            int low = digits[i] - '0';
            int high = i + 1 < digits.Length ? digits[i + 1] - '0' : 0xF;
            address.Add((byte)(high << 4 | low));
        }
        return address.ToArray();
    }
}
