// Stand-in for the WPF-UI control library, which NuGet does not serve: which button closed a dialog.
namespace Wpf.Ui.Controls;

/// <summary>How a <see cref="ContentDialog"/> was closed.</summary>
public enum ContentDialogResult
{
    /// <summary>The close button, Escape, or cancellation.</summary>
    None,
    Primary,
}
