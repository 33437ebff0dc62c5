// Stand-in for the WPF-UI control library, which NuGet does not serve: backdrop names; plain WPF draws none of them.
namespace Wpf.Ui.Controls;

/// <summary>Window backdrop effect; accepted for the callers' form and not drawn.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}
