// Stand-in for the WPF-UI control library, which NuGet does not serve: a bar with the window title and a slot for extra content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Wpf.Ui.Controls;

/// <summary>Shows <see cref="Title"/>, then <see cref="Header"/>, then the content, in one row.</summary>
public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(TitleBar), new PropertyMetadata(null));

    private static readonly ControlTemplate BarTemplate = (ControlTemplate)XamlReader.Parse("""
        <ControlTemplate TargetType="ContentControl" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <DockPanel Margin="12,6">
            <TextBlock DockPanel.Dock="Left" VerticalAlignment="Center" Margin="0,0,16,0"
                       Text="{Binding Title, RelativeSource={RelativeSource TemplatedParent}}" />
            <ContentPresenter DockPanel.Dock="Left" VerticalAlignment="Center"
                              Content="{Binding Header, RelativeSource={RelativeSource TemplatedParent}}" />
            <ContentPresenter VerticalAlignment="Center" />
          </DockPanel>
        </ControlTemplate>
        """);

    public TitleBar()
    {
        Template = BarTemplate;
        Focusable = false;
        IsTabStop = false;
    }

    /// <summary>Text shown at the start of the bar.</summary>
    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Extra content shown after the title.</summary>
    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }
}
