// Stand-in for the WPF-UI control library, which NuGet does not serve: the themes the app can switch to.
namespace Wpf.Ui.Appearance;

/// <summary>Theme applied to the app.</summary>
public enum ApplicationTheme
{
    Light,
    Dark,
}
