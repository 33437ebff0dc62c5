// Stand-in for the WPF-UI control library, which NuGet does not serve: shows short messages in a SnackbarPresenter.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows short notifications in the window's snackbar presenter.</summary>
public interface ISnackbarService
{
    /// <summary>Sets the presenter that shows the notifications.</summary>
    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    /// <summary>Shows a notification that disappears after <paramref name="timeout"/>.</summary>
    void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout);
}
