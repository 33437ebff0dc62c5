// Stand-in for the GSMComm library, which NuGet does not serve: the answers read from the modem
// about itself and its network.

namespace GsmComm.GsmCommunication;

/// <summary>Device identity from AT+CGMI, AT+CGMM, AT+CGMR and AT+CGSN.</summary>
public sealed class IdentificationInfo
{
    internal IdentificationInfo(string manufacturer, string model, string revision, string serialNumber)
    {
        Manufacturer = manufacturer;
        Model = model;
        Revision = revision;
        SerialNumber = serialNumber;
    }

    /// <summary>Manufacturer (AT+CGMI).</summary>
    public string Manufacturer { get; }

    /// <summary>Model (AT+CGMM).</summary>
    public string Model { get; }

    /// <summary>Firmware revision (AT+CGMR).</summary>
    public string Revision { get; }

    /// <summary>Serial number, usually the IMEI (AT+CGSN).</summary>
    public string SerialNumber { get; }
}

/// <summary>The network operator the modem is registered with (AT+COPS?).</summary>
public sealed class OperatorInfo
{
    internal OperatorInfo(string theOperator) => TheOperator = theOperator;

    /// <summary>Operator name.</summary>
    public string TheOperator { get; }
}

/// <summary>Signal quality (AT+CSQ).</summary>
public sealed class SignalQualityInfo
{
    internal SignalQualityInfo(int signalStrength) => SignalStrength = signalStrength;

    /// <summary>Signal strength 0–31, or 99 when unknown.</summary>
    public int SignalStrength { get; }
}
