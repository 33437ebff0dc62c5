// Stand-in for the WPF-UI control library, which NuGet does not serve: a dialog's content and button texts; ContentDialogHost draws the frame.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// A dialog shown by <see cref="ContentDialogHost"/>: its <c>Content</c> sits under <see cref="Title"/>
/// and above the buttons. A button with empty text is not shown.
/// </summary>
public class ContentDialog : ContentControl
{
    public ContentDialog()
    {
        Focusable = false;
        IsTabStop = false;
    }

    public string? Title { get; set; }

    public string PrimaryButtonText { get; set; } = string.Empty;

    public string CloseButtonText { get; set; } = string.Empty;

    /// <summary>Button pressed by Enter.</summary>
    public ContentDialogButton DefaultButton { get; set; }

    public double DialogMaxWidth { get; set; } = 540;
}
