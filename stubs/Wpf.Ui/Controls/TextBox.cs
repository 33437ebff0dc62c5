// Stand-in for the WPF-UI control library, which NuGet does not serve: a text box that shows a hint while it is empty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Wpf.Ui.Controls;

/// <summary>A <see cref="System.Windows.Controls.TextBox"/> that shows <see cref="PlaceholderText"/> while empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(null));

    // PART_ContentHost is where the text box puts its editable text; the hint lies under it.
    private static readonly ControlTemplate BoxTemplate = (ControlTemplate)XamlReader.Parse("""
        <ControlTemplate TargetType="TextBox"
                         xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Border Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}"
                  BorderThickness="{TemplateBinding BorderThickness}" SnapsToDevicePixels="True">
            <Grid>
              <TextBlock x:Name="Placeholder" Visibility="Collapsed" IsHitTestVisible="False" Opacity="0.5"
                         Margin="{TemplateBinding Padding}" Padding="2,0"
                         VerticalAlignment="{TemplateBinding VerticalContentAlignment}"
                         Text="{Binding PlaceholderText, RelativeSource={RelativeSource TemplatedParent}}" />
              <ScrollViewer x:Name="PART_ContentHost" Focusable="False" />
            </Grid>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property="Text" Value="">
              <Setter TargetName="Placeholder" Property="Visibility" Value="Visible" />
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    public TextBox()
    {
        Template = BoxTemplate;
    }

    /// <summary>Hint shown while the box is empty.</summary>
    public string? PlaceholderText
    {
        get => (string?)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }
}
