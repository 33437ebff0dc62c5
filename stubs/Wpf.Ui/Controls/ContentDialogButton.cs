// Stand-in for the WPF-UI control library, which NuGet does not serve: the buttons of a dialog.
namespace Wpf.Ui.Controls;

/// <summary>A button of a <see cref="ContentDialog"/>.</summary>
public enum ContentDialogButton
{
    Primary,
    Close,
}
