// Stand-in for the WPF-UI control library, which NuGet does not serve: the Windows app theme.
namespace Wpf.Ui.Appearance;

/// <summary>Theme that Windows uses for apps.</summary>
public enum SystemTheme
{
    Light,
    Dark,
}
