// Stand-in for the WPF-UI control library, which NuGet does not serve: an icon drawn as a text glyph.
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Draws a <see cref="SymbolRegular"/> as a glyph of the Segoe UI Symbol font.</summary>
public class SymbolIcon : TextBlock
{
    public SymbolIcon(SymbolRegular symbol, double fontSize)
    {
        Text = char.ConvertFromUtf32((int)symbol);
        FontSize = fontSize;
        FontFamily = new FontFamily("Segoe UI Symbol");
    }
}
