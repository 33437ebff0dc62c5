// Stand-in for the WPF-UI control library, which NuGet does not serve: the icons the app uses, as Unicode code points.
namespace Wpf.Ui.Controls;

/// <summary>Icons; each value is the Unicode code point drawn for it.</summary>
public enum SymbolRegular
{
    CheckmarkCircle24 = 0x2714,
    Info24 = 0x2139,
    Warning24 = 0x26A0,
    ErrorCircle24 = 0x2716,
}
