/*
 * The blacklist page; its XAML binds to the view model injected as its DataContext.
 */
using System.Windows.Controls;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class BlacklistPage : Page
{
    public BlacklistPage(BlacklistViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
