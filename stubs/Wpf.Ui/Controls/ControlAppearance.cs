// Stand-in for the WPF-UI control library, which NuGet does not serve: colour roles of a notification.
namespace Wpf.Ui.Controls;

/// <summary>Colour role of a snackbar notification.</summary>
public enum ControlAppearance
{
    Info,
    Success,
    Caution,
    Danger,
}
