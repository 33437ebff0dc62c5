// Stand-in for the GSMComm library, which NuGet does not serve: talks to a GSM modem over a serial
// port with AT commands and sends SMS in PDU mode.

using System.IO.Ports;
using System.Text;
using GsmComm.PduConverter;

namespace GsmComm.GsmCommunication;

/// <summary>
/// A GSM modem on a serial port. Every call blocks until the modem answers; a modem that stays
/// silent longer than the timeout throws <see cref="TimeoutException"/>.
/// </summary>
public sealed class GsmCommMain
{
    private const char CtrlZ = '\u001a';

    private readonly SerialPort _port;

    // ModemService reads IsConnected() outside its own lock, so the probe could otherwise
    // interleave with a message being sent; each public exchange holds this lock.
    private readonly Lock _sync = new();

    /// <param name="portName">Serial port, e.g. COM3.</param>
    /// <param name="baudRate">Port speed.</param>
    /// <param name="timeout">Milliseconds to wait for each answer from the modem.</param>
    public GsmCommMain(string portName, int baudRate, int timeout)
    {
        // Latin-1 maps each byte to one char, so GSM alphabet codes read back unchanged.
        _port = new SerialPort(portName, baudRate)
        {
            ReadTimeout = timeout,
            WriteTimeout = timeout,
            Encoding = Encoding.Latin1,
            DtrEnable = true,
            RtsEnable = true,
        };
    }

    /// <summary>Opens the serial port.</summary>
    public void Open() => _port.Open();

    /// <summary>Closes the serial port.</summary>
    public void Close() => _port.Close();

    /// <summary>True while the serial port is open.</summary>
    public bool IsOpen() => _port.IsOpen;

    /// <summary>True when the port is open and the modem answers AT with OK.</summary>
    public bool IsConnected()
    {
        if (!_port.IsOpen)
            return false;
        try
        {
            lock (_sync)
                Execute("AT");
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>Reads manufacturer, model, revision and serial number.</summary>
    public IdentificationInfo IdentifyDevice()
    {
        lock (_sync)
        {
            return new IdentificationInfo(
                Query("AT+CGMI", "+CGMI:"),
                Query("AT+CGMM", "+CGMM:"),
                Query("AT+CGMR", "+CGMR:"),
                Query("AT+CGSN", "+CGSN:"));
        }
    }

    /// <summary>The operator the modem is registered with, or null when it is not registered.</summary>
    public OperatorInfo? GetCurrentOperator()
    {
        string line;
        lock (_sync)
        {
            // Long alphanumeric name, in the GSM character set.
            Execute("AT+CSCS=\"GSM\"");
            Execute("AT+COPS=3,0");
            line = Execute("AT+COPS?").First(l => l.StartsWith("+COPS:"));
        }

        // +COPS: <mode>[,<format>,"<oper>"[,<act>]]
        int open = line.IndexOf('"');
        int close = line.LastIndexOf('"');
        return close > open ? new OperatorInfo(GsmAlphabet.Decode(line[(open + 1)..close])) : null;
    }

    /// <summary>Reads the signal strength (AT+CSQ).</summary>
    public SignalQualityInfo GetSignalQuality()
    {
        // +CSQ: <rssi>,<ber>
        string line;
        lock (_sync)
            line = Execute("AT+CSQ").First(l => l.StartsWith("+CSQ:"));
        string rssi = line["+CSQ:".Length..].Split(',')[0];
        return new SignalQualityInfo(int.Parse(rssi.Trim()));
    }

    /// <summary>
    /// Sends one SMS in PDU mode through the modem's own SMS centre.
    /// </summary>
    public void SendMessage(SmsSubmitPdu pdu)
    {
        lock (_sync)
        {
            Execute("AT+CMGF=0");

            // The length counts the TPDU's octets; the "00" before it selects the stored SMS centre.
            string command = $"AT+CMGS={pdu.Tpdu.Length}";
            _port.DiscardInBuffer();
            _port.Write(command + "\r");
            Read(command, prompt: true);

            _port.Write("00" + Convert.ToHexString(pdu.Tpdu) + CtrlZ);
            Read(command, prompt: false);
        }
    }

    /// <summary>Sends a command and returns its information lines (without the final OK).</summary>
    private List<string> Execute(string command)
    {
        _port.DiscardInBuffer();
        _port.Write(command + "\r");
        return Read(command, prompt: false);
    }

    /// <summary>Sends a command and returns its answer text, without any "+XXX:" prefix.</summary>
    private string Query(string command, string prefix)
    {
        string text = string.Join(" ", Execute(command));
        return text.StartsWith(prefix) ? text[prefix.Length..].Trim() : text;
    }

    /// <summary>
    /// Reads lines up to the final result code and returns the others, skipping the echoed command.
    /// With <paramref name="prompt"/>, returns as soon as the "&gt;" text prompt arrives.
    /// </summary>
    private List<string> Read(string command, bool prompt)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        while (true)
        {
            char c = (char)_port.ReadChar();
            if (c != '\r' && c != '\n')
            {
                line.Append(c);
                if (prompt && line.Length == 1 && c == '>')
                    return lines;
                continue;
            }
            if (line.Length == 0)
                continue;

            string text = line.ToString();
            line.Clear();
            if (text == "OK")
                return lines;
            if (text == "ERROR")
                throw new IOException($"Модем \"{command}\" командад ERROR хариу өглөө.");
            if (text.StartsWith("+CMS ERROR:"))
                throw new MessageServiceErrorException(ErrorCode(text), Failed(command, text));
            if (text.StartsWith("+CME ERROR:"))
                throw new MobileEquipmentErrorException(ErrorCode(text), Failed(command, text));
            if (text != command)
                lines.Add(text);
        }
    }

    /// <summary>The number after "+CMS ERROR:" or "+CME ERROR:", or -1 when it is text.</summary>
    private static int ErrorCode(string line) =>
        int.TryParse(line["+CMS ERROR:".Length..].Trim(), out int code) ? code : -1;

    private static string Failed(string command, string answer) =>
        $"Модем \"{command}\" командад алдаа буцаалаа: {answer}";
}
