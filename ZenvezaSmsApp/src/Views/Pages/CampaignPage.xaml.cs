using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class CampaignPage : Page
{
    /// <summary>
    /// Only the Mappings list is read from the view model after construction; it drives which field
    /// columns exist on every rebuild.
    /// </summary>
    private readonly CampaignViewModel _viewModel;

    public CampaignPage(CampaignViewModel viewModel)
    {
        // The view model is a singleton, so this page and the main window share the same campaign
        // state.
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        // Rebuild the contact columns whenever the source is (re)loaded.
        viewModel.ColumnsChanged += (_, _) => BuildColumns();

        // Insert a [placeholder] at the caret of the template box on request.
        viewModel.PlaceholderRequested += (_, text) => InsertAtCaret(text);

        // Built once here so the grid has columns even if the source was loaded before this page
        // was created.
        BuildColumns();
    }

    /// <summary>
    /// Inserts the given text at the template box caret and refocuses it.
    /// </summary>
    private void InsertAtCaret(string text)
    {
        // Text.Insert throws if the index exceeds the text length, so the caret must be read
        // before the text changes.
        var index = TemplateBox.CaretIndex;
        TemplateBox.Text = TemplateBox.Text.Insert(index, text);
        // Replacing Text resets the caret, so it is moved past the inserted text; inserting
        // "[name]" at 5 leaves it at 11.
        TemplateBox.CaretIndex = index + text.Length;
        TemplateBox.Focus();
    }

    /// <summary>
    /// Builds the grid columns for the loaded source: a status column (with
    /// the coloured icon dot), the recipient phone, then every field and
    /// amount column mapped by its header-assigned role.
    /// </summary>
    private void BuildColumns()
    {
        // Clearing first keeps a reload from stacking a second set of columns beside the old ones.
        var grid = ContactsGrid;
        grid.Columns.Clear();
        var columns = grid.Columns;

        // Status — its cell shows an icon dot + label.
        // MinWidth keeps "Хүлээгдэж байна" fully visible.
        columns.Add(new DataGridTemplateColumn
        {
            Header = "Төлөв",
            CellTemplate = StatusTemplate(),
            SortMemberPath = nameof(Contact.Status),
            Width = DataGridLength.Auto,
            MinWidth = 130,
        });

        // Recipient — always shown and always the number the message is sent to.
        columns.Add(new DataGridTextColumn
        {
            Header = "Утас",
            Binding = new System.Windows.Data.Binding(nameof(Contact.Phone)),
            Width = DataGridLength.Auto,
            MinWidth = 90,
        });

        // Every field and amount column, keyed by its header-derived name.
        foreach (var mapping in _viewModel.Mappings.Where(m =>
                     m.Role is ColumnRole.Text or ColumnRole.Number))
        {
            // The binding path indexes Fields by the mapping's column key, so cells follow the
            // header mapping rather than column order; a missing key shows empty text through
            // FallbackValue.
            var column = new DataGridTextColumn
            {
                Header = mapping.PlaceholderName,
                Binding = new System.Windows.Data.Binding($"Fields[{mapping.Column}]")
                {
                    Mode = System.Windows.Data.BindingMode.OneWay,
                    FallbackValue = string.Empty,
                },
                // Auto-size to the longest value so the header and cell text
                // both fit fully — no "..." truncation.
                Width = DataGridLength.Auto,
                MinWidth = 60,
                MaxWidth = 420,
            };
            // Only amounts are right-aligned so digits line up; plain fields keep the default
            // alignment.
            if (mapping.Role == ColumnRole.Number)
            {
                column.ElementStyle = RightAligned();
            }
            grid.Columns.Add(column);
        }

        // Per-row outcome detail, auto-sized the same way.
        columns.Add(new DataGridTextColumn
        {
            Header = "Илгээсэн",
            Binding = new System.Windows.Data.Binding(nameof(Contact.SentAt)) { StringFormat = "yyyy-MM-dd HH:mm:ss" },
            Width = DataGridLength.Auto,
            MinWidth = 90,
        });
        // Status, phone, sent time and this note always appear, whatever the mappings hold.
        columns.Add(new DataGridTextColumn
        {
            Header = "Алдаа / тайлбар",
            Binding = new System.Windows.Data.Binding(nameof(Contact.Error)),
            Width = DataGridLength.Auto,
            MinWidth = 140,
        });
    }

    /// <summary>
    /// Right-aligns a text column's cells (used for money amounts).
    /// </summary>
    private static Style RightAligned()
    {
        // A new style per column avoids sharing one instance across columns.
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        return style;
    }

    /// <summary>
    /// A cell template rendering a small coloured dot plus a short status
    /// label, both bound to the row's Status — programmatic because the
    /// colour + label pairing needs two converters combined into one cell.
    /// </summary>
    private static DataTemplate StatusTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        dot.SetValue(FrameworkElement.WidthProperty, 8.0);
        dot.SetValue(FrameworkElement.HeightProperty, 8.0);
        dot.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        // The converters are looked up in application resources when the template is built, so
        // StatusToBrush and StatusToText must already be registered there.
        dot.SetBinding(System.Windows.Shapes.Ellipse.FillProperty,
            new System.Windows.Data.Binding(nameof(Contact.Status))
            {
                Converter = (System.Windows.Data.IValueConverter)System.Windows.Application.Current.Resources["StatusToBrush"],
            });
        panel.AppendChild(dot);

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding(nameof(Contact.Status))
            {
                Converter = (System.Windows.Data.IValueConverter)System.Windows.Application.Current.Resources["StatusToText"],
            });
        panel.AppendChild(label);

        // FrameworkElementFactory lets a single template carry two bindings to Status, each with
        // its own converter.
        return new DataTemplate { VisualTree = panel };
    }
}
