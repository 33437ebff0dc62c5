// Stand-in for the GSMComm library, which NuGet does not serve: the error answers a modem gives
// to AT commands.

namespace GsmComm.GsmCommunication;

/// <summary>The modem answered +CMS ERROR (SMS service error).</summary>
public sealed class MessageServiceErrorException : Exception
{
    internal MessageServiceErrorException(int errorCode, string message) : base(message) => ErrorCode = errorCode;

    /// <summary>The +CMS ERROR code, or -1 when the modem gave text instead of a number.</summary>
    public int ErrorCode { get; }
}

/// <summary>The modem answered +CME ERROR (mobile equipment error).</summary>
public sealed class MobileEquipmentErrorException : Exception
{
    internal MobileEquipmentErrorException(int errorCode, string message) : base(message) => ErrorCode = errorCode;

    /// <summary>The +CME ERROR code, or -1 when the modem gave text instead of a number.</summary>
    public int ErrorCode { get; }
}
