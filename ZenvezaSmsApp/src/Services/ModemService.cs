using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using GsmComm.GsmCommunication;
using Microsoft.Extensions.Logging;

namespace Zenveza.Sms.App.Services;

/// <summary>
/// Serial порт руу холбогдох/салгах, модемын мэдээлэл авах үйлчилгээ.
///
/// GsmCommMain нь COM порттой синхрон харилцаж, AT командын хариуг хүлээж блоклодог.
/// Энэ сервис GsmCommMain-ыг ганц ганц (semaphore) болгож, үйлдлүүдийг background thread дээр
/// ажиллуулдаг тул UI гацахгүй.
/// </summary>
public sealed partial class ModemService : IDisposable
{
    private readonly ILogger<ModemService> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private GsmCommMain? _comm;

    public ModemService(ILogger<ModemService> logger) => _logger = logger;

    public event EventHandler? ConnectionChanged;

    public bool IsConnected
    {
        get
        {
            // Any exception from the port query counts as disconnected, so this getter never
            // throws.
            try { return _comm is { } c && c.IsOpen() && c.IsConnected(); }
            catch (Exception) { return false; }
        }
    }

    public string? PortName { get; private set; }

    /// <summary>
    /// COM порт бүрийн нэр + тайлбарыг авна.
    ///
    /// SerialPort.GetPortNames() нь зөвхөн "COM3" гэх мэт нэрийг өгдөг тул
    /// тайлбарыг WMI-гээс татна (Win32_PnPEntity болон Win32_POTSModem).
    /// </summary>
    public static IReadOnlyList<SerialPortInfo> GetPorts()
    {
        // COM порт бүрийн тайлбарыг нэг дор цуглуулна (PnP-д бүртгэгдсэн бол).
        var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var win32 = new ManagementObjectSearcher(
                "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (ManagementBaseObject o in win32.Get())
            {
                var name = o["Name"]?.ToString();
                if (name is null) continue;
                Match m = ComPortRegex().Match(name);
                if (m.Success)
                    descriptions[m.Groups[1].Value] = name.Replace(m.Value, string.Empty).Trim();
            }
        }
        catch (ManagementException)
        {
            // WMI ажиллахгүй үед нэрээрээ гарна.
        }

        // Модемын адаптер бол үйлдвэрлэгчийн нэр нь хамгийн бүрэн тайлбар байдаг.
        var modems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var pots = new ManagementObjectSearcher("SELECT Name, AttachedTo FROM Win32_POTSModem");
            foreach (ManagementBaseObject o in pots.Get())
            {
                var port = o["AttachedTo"]?.ToString();
                if (port is null || port.Length == 0) continue;
                // Runs after the PnP pass, so a modem name overwrites the PnP description for the
                // same port.
                modems.Add(port);
                var name = o["Name"]?.ToString();
                if (name is { Length: > 0 })
                    descriptions[port] = name;
            }
        }
        catch (ManagementException)
        {
        }

        // Ports come from SerialPort.GetPortNames(); WMI only adds descriptions and the modem
        // flag, so a port WMI misses is still listed.
        return SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => new SerialPortInfo(
                p,
                descriptions.GetValueOrDefault(p, string.Empty),
                modems.Contains(p)))
            // Модемууд эхэнд, дараа нь портын дугаараар эрэмбэлнэ.
            .OrderByDescending(p => p.IsModem)
            .ThenBy(p => int.TryParse(p.PortName.AsSpan(3), out int n) ? n : int.MaxValue)
            .ToList();
    }

    /// <summary>"Communications Port (COM1)" гэх мэт нэрээс портын нэрийг ялгана.</summary>
    [GeneratedRegex(@"\((COM\d+)\)")]
    private static partial Regex ComPortRegex();

    /// <summary>Портыг нээж модем руу холбогдоно.</summary>
    public async Task ConnectAsync(string portName, int baudRate, int timeoutMs, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Any previous connection is closed first, even if opening the new port then fails,
            // leaving the service disconnected.
            CloseCore();

            var comm = new GsmCommMain(portName, baudRate, timeoutMs);

            // Open() нь AT командаар холбогддог. Удаан үргэлжилж болзошгүй тул UI thread-ээс гадна ажиллуулна.
            await Task.Run(() =>
            {
                comm.Open();
                if (!comm.IsConnected())
                {
                    // Closed here because the instance is not yet stored in _comm, so CloseCore
                    // would not reach it.
                    comm.Close();
                    throw new InvalidOperationException(
                        $"{portName} порт нээгдсэн ч төхөөрөмж хариу өгсөнгүй. "
                        + "Модем асаалттай, SIM карт идэвхтэй эсэхийг шалгана уу.");
                }
            }, cancellationToken);

            // Assigned only after a successful open, so a failed connect never leaves a half-open
            // instance in _comm.
            _comm = comm;
            PortName = portName;
            _logger.LogInformation("Connected to modem on {Port} @ {Baud}", portName, baudRate);
        }
        finally
        {
            _lock.Release();
            // Raised outside the lock so handlers can call back into this service without blocking
            // on the semaphore, and on a failed connect too, since the old connection is closed.
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Холболтыг салгана. Портыг чөлөөлөхгүй бол өөр програм нээж чадахгүй.</summary>
    public async Task DisconnectAsync()
    {
        await _lock.WaitAsync();
        try
        {
            CloseCore();
        }
        finally
        {
            _lock.Release();
        }

        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Модемын мэдээлэл (үйлдвэрлэгч, загвар, signal).</summary>
    public Task<ModemInfo> GetInfoAsync(CancellationToken cancellationToken = default)
        => WithModemAsync(comm =>
        {
            IdentificationInfo id = comm.IdentifyDevice();

            string? op;
            // Operator lookup failure does not fail the whole info request; it shows as "—".
            try { op = comm.GetCurrentOperator()?.TheOperator; }
            catch (Exception) { op = null; }

            // GSM signal 0–31, 99 = тодорхойгүй. Хувиар хөрвүүлнэ.
            int? signal = null;
            try
            {
                int raw = comm.GetSignalQuality().SignalStrength;
                if (raw is >= 0 and <= 31)
                    signal = (int)Math.Round(raw * 100d / 31d);
            }
            catch (Exception) { }

            return new ModemInfo(
                Manufacturer: id.Manufacturer?.Trim() ?? "—",
                Model: id.Model?.Trim() ?? "—",
                Revision: id.Revision?.Trim() ?? "—",
                Imei: id.SerialNumber?.Trim() ?? "—",
                Operator: op ?? "—",
                SignalPercent: signal);
        }, cancellationToken);

    /// <summary>
    /// Холбогдсон модем дээр үйлдлийг lock дотор, background thread дээр гүйцэтгэнэ.
    /// </summary>
    public async Task<T> WithModemAsync<T>(Func<GsmCommMain, T> action, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_comm is not { } comm)
                throw new InvalidOperationException("Модем холбогдоогүй байна.");

            // The lock is held until the action finishes, so all GsmCommMain calls are serialized;
            // a cancel after the action has started does not stop it.
            return await Task.Run(() => action(comm), cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Нээлттэй порт байвал хаана. Lock эзэмшиж байхдаа дуудна.</summary>
    private void CloseCore()
    {
        if (_comm is null)
            return;

        try
        {
            // Close errors are only logged; the fields are cleared regardless so the service
            // always ends up disconnected.
            if (_comm.IsOpen())
                _comm.Close();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error closing modem port");
        }

        _comm = null;
        PortName = null;
    }

    public void Dispose()
    {
        // Called without taking the lock, so it does not wait for an operation that may still be
        // running.
        CloseCore();
        _lock.Dispose();
    }
}
