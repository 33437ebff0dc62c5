// Stand-in for the WPF-UI control library, which NuGet does not serve: the settings of a simple dialog.
namespace Wpf.Ui.Controls;

/// <summary>Title, content and button texts of a dialog shown with ShowSimpleDialogAsync.</summary>
public class SimpleContentDialogCreateOptions
{
    public string Title { get; set; } = string.Empty;

    /// <summary>A string (wrapped) or any element.</summary>
    public object? Content { get; set; }

    public string PrimaryButtonText { get; set; } = string.Empty;

    public string CloseButtonText { get; set; } = string.Empty;
}
