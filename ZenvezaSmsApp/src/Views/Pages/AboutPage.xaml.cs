/*
 * The About page; its XAML binds to the view model injected as its DataContext.
 */
using System.Windows.Controls;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class AboutPage : Page
{
    public AboutPage(AboutViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
