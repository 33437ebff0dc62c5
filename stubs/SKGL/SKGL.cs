// Stand-in for the SKGL serial key library, which NuGet does not serve. It computes this
// computer's machine code, but knows no key algorithm: every key is refused, so the app stays in
// its trial mode.
using System.Security.Cryptography;
using System.Text;

namespace SKGL;

/// <summary>Gives the code that identifies this computer.</summary>
public sealed class Generate
{
    /// <summary>
    /// A five-digit code (10000–99999) from a SHA-256 of the machine name and OS platform, so it
    /// stays the same between runs on one computer.
    /// </summary>
    public int MachineCode
    {
        get
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.OSVersion.Platform}"));
            return 10000 + (int)(BitConverter.ToUInt32(hash, 0) % 90000);
        }
    }
}

/// <summary>Checks a serial key. Without the key algorithm no key passes.</summary>
public sealed class Validate
{
    /// <summary>The vendor's secret phrase the key would be checked with.</summary>
    public string secretPhase { get; set; } = string.Empty;

    /// <summary>The serial key to check.</summary>
    public string Key { get; set; } = string.Empty;

    public bool IsValid => false;

    public bool IsOnRightMachine => false;

    public bool IsExpired => true;

    /// <summary>No key carries a date here, so this is the earliest date.</summary>
    public DateTime ExpireDate => DateTime.MinValue;
}
