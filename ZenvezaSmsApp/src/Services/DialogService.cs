/*
 * Wraps WPF UI's content dialog and snackbar services for the app's prompts and notifications.
 * Alerts and confirmations use the library's stock dialogs, while PromptAsync and
 * PromptScheduleAsync build their content in code. PromptScheduleAsync re-shows a dialog in a loop
 * until its input validates or the user cancels. It reuses the same controls across rounds, so
 * typed values and the error text persist between rounds. The snackbar helpers map a severity to
 * an appearance and icon, then hand the call to the UI dispatcher.
 */
using System.Windows;
using System.Windows.Media;

using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;

namespace Zenveza.Sms.App.Services;

/// <summary>Modal dialogs (styled to match WPF UI) and themed snackbars.</summary>
public sealed class DialogService
{
    private readonly IContentDialogService dialogs;
    private readonly ISnackbarService snackbar;

    public DialogService(IContentDialogService dialogs, ISnackbarService snackbar)
    {
        this.dialogs = dialogs;
        this.snackbar = snackbar;
    }

    public Task AlertAsync(string title, string message) =>
        dialogs.ShowAlertAsync(title, message, "Хаах");

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "Тийм", string cancelText = "Болих")
    {
        var result = await dialogs.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = title,
            Content = message,
            PrimaryButtonText = confirmText,
            CloseButtonText = cancelText,
        });
        // Any way of closing other than the primary button, including the close button, yields
        // false.
        return result == ContentDialogResult.Primary;
    }

    /// <summary>Text prompt. With <paramref name="multiline"/>, the box grows to ~12 lines and scrolls.</summary>
    public async Task<string?> PromptAsync(string title, string hint, string placeholder, bool multiline = false, string? initial = null)
    {
        // Single-line mode has no minimum height and no vertical scrollbar; multiline mode is 220
        // to 360 high and scrolls automatically beyond that.
        var input = new Wpf.Ui.Controls.TextBox
        {
            PlaceholderText = placeholder,
            Text = initial ?? string.Empty,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multiline ? 220 : 0,
            MaxHeight = 360,
            VerticalScrollBarVisibility = multiline ? System.Windows.Controls.ScrollBarVisibility.Auto : System.Windows.Controls.ScrollBarVisibility.Disabled,
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
        };

        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        content.Children.Add(input);

        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = "OK",
            CloseButtonText = "Болих",
            DefaultButton = ContentDialogButton.Primary,
            DialogMaxWidth = 560,
        };

        // Focus waits for Loaded because the box is not in the visual tree until the dialog is
        // shown.
        input.Loaded += (_, _) => input.Focus();
        var result = await dialogs.ShowAsync(dialog, CancellationToken.None);
        // Null marks a cancel, while OK with an empty box returns an empty string, so callers can
        // tell the two apart.
        return result == ContentDialogResult.Primary ? input.Text : null;
    }

    /// <summary>
    /// Pick a future date/time (and an optional campaign name) for a scheduled run. Returns null if
    /// the user cancels.
    /// </summary>
    public async Task<(string Name, DateTimeOffset RunAt)?> PromptScheduleAsync(string defaultName, string summary)
    {
        // Seeds the default slot: at 13:47 this is 14:47, giving today's date and "14:00"; at
        // 23:20 the date rolls to tomorrow and the time reads "00:00".
        var nextHour = DateTime.Now.AddHours(1);

        var name = new Wpf.Ui.Controls.TextBox { Text = defaultName, PlaceholderText = "Нэр", Margin = new Thickness(0, 0, 0, 12) };
        // DisplayDateStart blocks past days in the calendar, but today is allowed, so a past time
        // today is caught later by the future check.
        var date = new System.Windows.Controls.DatePicker
        {
            SelectedDate = nextHour.Date,
            DisplayDateStart = DateTime.Today,
            Width = 180,
        };
        var time = new Wpf.Ui.Controls.TextBox { Text = nextHour.ToString("HH:00"), PlaceholderText = "ЦЦ:ММ", Width = 100, Margin = new Thickness(8, 0, 0, 0) };
        var error = new System.Windows.Controls.TextBlock { Foreground = Brushes.IndianRed, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(date);
        row.Children.Add(time);

        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        content.Children.Add(name);
        content.Children.Add(row);
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Товлосон цагт програм ажиллаж байх ёстой (Тохиргоо → \"Windows эхлэхэд асаах\"). Жагсаалтын одоогийн хуулбар хадгалагдана.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12,
            Margin = new Thickness(0, 12, 0, 0),
        });
        content.Children.Add(error);

        while (true)
        {
            // A fresh dialog each round, but the same content panel, so entries and the last error
            // message carry over.
            var dialog = new ContentDialog
            {
                Title = "Хуваарьт илгээлт",
                Content = content,
                PrimaryButtonText = "Товлох",
                CloseButtonText = "Болих",
                DefaultButton = ContentDialogButton.Primary,
                DialogMaxWidth = 520,
            };

            var result = await dialogs.ShowAsync(dialog, CancellationToken.None);
            // Detaches the shared panel from the closed dialog so it can become the Content of the
            // next one, since a WPF element can have only one logical parent.
            dialog.Content = null;
            if (result != ContentDialogResult.Primary) return null;

            // Time is parsed with the invariant culture, so "14:30" gives 14 h 30 min. A bare "2"
            // parses as two days and is rejected by the one-day limit.
            if (date.SelectedDate is not { } day || !TimeSpan.TryParse(time.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var tod) || tod >= TimeSpan.FromDays(1))
            {
                error.Text = "Огноо болон цагийг зөв оруулна уу (жишээ нь 14:30).";
                continue;
            }

            // The picker's date carries no offset, so the local machine offset is applied.
            var runAt = new DateTimeOffset(day.Date + tod);
            // The time must be more than a minute ahead: choosing 14:00 at 13:59:30 shows the
            // error and the dialog again.
            if (runAt <= DateTimeOffset.Now.AddMinutes(1))
            {
                error.Text = "Ирээдүйн цаг сонгоно уу.";
                continue;
            }

            // Checks run in order, date/time first, then the future test, then the name, so only
            // the first failing message is shown.
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                error.Text = "Нэр оруулна уу.";
                continue;
            }

            return (name.Text.Trim(), runAt);
        }
    }

    public void Success(string title, string message) => Show(title, message, ControlAppearance.Success, SymbolRegular.CheckmarkCircle24);
    public void Info(string title, string message) => Show(title, message, ControlAppearance.Info, SymbolRegular.Info24);
    public void Warning(string title, string message) => Show(title, message, ControlAppearance.Caution, SymbolRegular.Warning24);
    public void Error(string title, string message) => Show(title, message, ControlAppearance.Danger, SymbolRegular.ErrorCircle24);

    private void Show(string title, string message, ControlAppearance appearance, SymbolRegular icon)
    {
        // Invoke is synchronous and marshals to the UI thread, so these helpers can be called from
        // background work such as campaign events.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            snackbar.Show(
                title,
                message,
                appearance,
                new SymbolIcon(icon, fontSize: 14),
                TimeSpan.FromSeconds(5)));
    }
}
