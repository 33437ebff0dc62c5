/*
 * Holds one detected COM port and builds its display label.
 */
using System.IO.Ports;
using System.Management;

namespace Zenveza.Sms.App.Services;

/// <summary>Олдсон COM порт нэг мөр.</summary>
public sealed record SerialPortInfo(string PortName, string Description, bool IsModem = false)
{
    /// <summary>
    /// For example, "COM3 — X ✓ модем" when a description and the modem flag are set.
    /// </summary>
    public string Display => (string.IsNullOrWhiteSpace(Description)
        ? PortName
        : $"{PortName} — {Description}") + (IsModem ? " ✓ модем" : string.Empty);
}
