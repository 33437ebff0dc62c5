// Stand-in for the WPF-UI control library, which NuGet does not serve: the place where short notifications appear.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Wpf.Ui.Controls;

/// <summary>
/// Shows one notification at a time at the bottom of its area; a new one replaces the old.
/// Empty, it takes no space and lets clicks through.
/// </summary>
public class SnackbarPresenter : Border
{
    private readonly DispatcherTimer _timer = new();

    public SnackbarPresenter()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(24);
        MaxWidth = 600;
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Child = null;
        };
    }

    internal void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });

        var row = new DockPanel();
        if (icon is not null)
        {
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            text.Margin = new Thickness(12, 0, 0, 0);
        }
        row.Children.Add(text);

        var card = new Border
        {
            Child = row,
            Background = appearance switch
            {
                ControlAppearance.Success => new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10)),
                ControlAppearance.Caution => new SolidColorBrush(Color.FromRgb(0x9D, 0x5D, 0x00)),
                ControlAppearance.Danger => new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)),
                _ => new SolidColorBrush(Color.FromRgb(0x00, 0x5F, 0xB8)),
            },
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 12, 16, 12),
        };
        TextElement.SetForeground(card, Brushes.White);

        Child = card;
        _timer.Stop();
        _timer.Interval = timeout;
        _timer.Start();
    }
}
