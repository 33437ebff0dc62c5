// Stand-in for the GSMComm library, which NuGet does not serve: one outgoing SMS part as the
// modem sends it in text mode.

namespace GsmComm.PduConverter;

/// <summary>One outgoing SMS: destination, text and whether it is sent as UCS-2.</summary>
public sealed class SmsSubmitPdu
{
    internal SmsSubmitPdu(string text, bool unicode, string destination)
    {
        Text = text;
        Unicode = unicode;
        Destination = destination;
    }

    /// <summary>Text of this part.</summary>
    internal string Text { get; }

    /// <summary>True to send as UCS-2, false as GSM 7-bit.</summary>
    internal bool Unicode { get; }

    /// <summary>Destination phone number.</summary>
    internal string Destination { get; }
}
