// Stand-in for the WPF-UI control library, which NuGet does not serve: shows short messages in a SnackbarPresenter.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows notifications in the presenter set with <see cref="SetSnackbarPresenter"/>.</summary>
public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    /// <inheritdoc />
    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => _presenter = contentPresenter;

    /// <inheritdoc />
    public void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout)
    {
        if (_presenter is null)
            throw new InvalidOperationException("Мэдэгдэл харуулах хэсэг тохируулагдаагүй байна.");
        _presenter.Show(title, message, appearance, icon, timeout);
    }
}
