// Stand-in for the WPF-UI control library, which NuGet does not serve: ready-made alert and confirmation dialogs.
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Extensions;

/// <summary>Shortcuts for common dialogs on <see cref="IContentDialogService"/>.</summary>
public static class ContentDialogServiceExtensions
{
    /// <summary>Shows a message with a single close button.</summary>
    public static Task<ContentDialogResult> ShowAlertAsync(this IContentDialogService dialogService, string title, string message, string closeButtonText) =>
        dialogService.ShowAsync(new ContentDialog
        {
            Title = title,
            Content = Wrapped(message),
            CloseButtonText = closeButtonText,
            DefaultButton = ContentDialogButton.Close,
        }, CancellationToken.None);

    /// <summary>Shows a dialog built from <paramref name="options"/>.</summary>
    public static Task<ContentDialogResult> ShowSimpleDialogAsync(this IContentDialogService dialogService, SimpleContentDialogCreateOptions options) =>
        dialogService.ShowAsync(new ContentDialog
        {
            Title = options.Title,
            Content = options.Content is string text ? Wrapped(text) : options.Content,
            PrimaryButtonText = options.PrimaryButtonText,
            CloseButtonText = options.CloseButtonText,
        }, CancellationToken.None);

    // Plain string content would show on one line; a wrapping TextBlock keeps long messages readable.
    private static TextBlock Wrapped(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };
}
