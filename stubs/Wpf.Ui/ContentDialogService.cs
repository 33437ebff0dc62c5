// Stand-in for the WPF-UI control library, which NuGet does not serve: shows modal dialogs in a ContentDialogHost.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows dialogs in the host set with <see cref="SetDialogHost"/>.</summary>
public class ContentDialogService : IContentDialogService
{
    private ContentDialogHost? _host;

    /// <inheritdoc />
    public void SetDialogHost(ContentDialogHost dialogHost) => _host = dialogHost;

    /// <inheritdoc />
    public Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken)
    {
        if (_host is null)
            throw new InvalidOperationException("Цонхны харилцах хэсэг тохируулагдаагүй байна.");
        return _host.ShowAsync(dialog, cancellationToken);
    }
}
