/*
 * Binds the templates view and inserts the text from each PlaceholderRequested event at the caret
 * of the MessageBox control.
 */
using System.Windows.Controls;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class TemplatesPage : Page
{
    public TemplatesPage(TemplatesViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Inject the placeholder at the MessageBox caret.
        viewModel.PlaceholderRequested += (_, text) =>
        {
            var index = MessageBox.CaretIndex;
            MessageBox.Text = MessageBox.Text.Insert(index, text);
            // Puts the caret after the inserted text, so caret 4 plus 6 characters becomes 10 and
            // the next insert follows.
            MessageBox.CaretIndex = index + text.Length;
            MessageBox.Focus();
        };
    }
}
