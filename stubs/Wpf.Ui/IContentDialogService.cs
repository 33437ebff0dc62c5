// Stand-in for the WPF-UI control library, which NuGet does not serve: shows modal dialogs in a ContentDialogHost.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows content dialogs over the window.</summary>
public interface IContentDialogService
{
    /// <summary>Sets the host that the dialogs appear in.</summary>
    void SetDialogHost(ContentDialogHost dialogHost);

    /// <summary>Shows <paramref name="dialog"/> and ends with the button the user pressed.</summary>
    Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken);
}
