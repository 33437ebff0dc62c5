// Stand-in for the WPF-UI control library, which NuGet does not serve: a plain WPF window under WPF-UI's name.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>A plain <see cref="Window"/> whose background and text follow the applied theme.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, ApplicationThemeManager.BackgroundBrushKey);
        SetResourceReference(ForegroundProperty, ApplicationThemeManager.ForegroundBrushKey);
    }
}
