// Stand-in for the WPF-UI control library, which NuGet does not serve: an entry of the navigation menu.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>A menu entry of <see cref="NavigationView"/> that opens <see cref="TargetPageType"/>.</summary>
public class NavigationViewItem : ListBoxItem
{
    public static readonly DependencyProperty TargetPageTypeProperty =
        DependencyProperty.Register(nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

    public NavigationViewItem()
    {
        Padding = new Thickness(12, 8, 12, 8);
    }

    /// <summary>Page type resolved from the service provider when the entry is chosen.</summary>
    public Type? TargetPageType
    {
        get => (Type?)GetValue(TargetPageTypeProperty);
        set => SetValue(TargetPageTypeProperty, value);
    }
}
