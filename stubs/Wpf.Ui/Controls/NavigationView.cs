// Stand-in for the WPF-UI control library, which NuGet does not serve: a menu of pages beside the page shown.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A menu of <see cref="NavigationViewItem"/> on the left and the current page on the right. Pages
/// are resolved from the service provider set with <see cref="SetServiceProvider"/>.
/// </summary>
public class NavigationView : Grid
{
    private readonly ListBox _menu = new() { Width = 200, BorderThickness = new Thickness(0), Background = null };
    // A Page can only be hosted in a Window or a Frame.
    private readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden, Focusable = false };
    private IServiceProvider? _services;
    private bool _syncingSelection;

    public NavigationView()
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition());
        SetColumn(_frame, 1);
        Children.Add(_menu);
        Children.Add(_frame);
        _menu.SetResourceReference(Control.ForegroundProperty, ApplicationThemeManager.ForegroundBrushKey);

        _menu.SelectionChanged += (_, _) =>
        {
            if (!_syncingSelection && _menu.SelectedItem is NavigationViewItem { TargetPageType: { } page })
                Navigate(page);
        };
        // Also covers pages reached through the frame's own back navigation.
        _frame.Navigated += (_, e) =>
        {
            _syncingSelection = true;
            _menu.SelectedItem = _menu.Items.OfType<NavigationViewItem>().FirstOrDefault(i => i.TargetPageType == e.Content?.GetType());
            _syncingSelection = false;
        };
    }

    /// <summary>The menu entries, in order.</summary>
    public IList MenuItems => _menu.Items;

    /// <summary>Sets where pages are resolved from.</summary>
    public void SetServiceProvider(IServiceProvider serviceProvider) => _services = serviceProvider;

    /// <summary>Shows the page of type <paramref name="pageType"/> from the service provider.</summary>
    public void Navigate(Type pageType)
    {
        var page = _services?.GetService(pageType)
            ?? throw new InvalidOperationException($"{pageType.Name} хуудас олдсонгүй.");
        if (_frame.Content == page) return;
        // The frame keeps inherited values such as the text colour from its pages, so the theme's is set on the page.
        if (page is FrameworkElement element)
            element.SetResourceReference(TextElement.ForegroundProperty, ApplicationThemeManager.ForegroundBrushKey);
        _frame.Navigate(page);
    }
}
