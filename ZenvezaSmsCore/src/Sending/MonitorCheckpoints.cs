/*
 * Bit flags, so any combination of checkpoints can be stored together.
 */
namespace Zenveza.Sms.Core.Sending;

/// <summary>Явцын хяналтын цэгүүд.</summary>
[Flags]
public enum MonitorCheckpoints
{
    None = 0,
    Start = 1 << 0,
    Quarter = 1 << 1,
    Half = 1 << 2,
    ThreeQuarters = 1 << 3,
    Finish = 1 << 4
}
