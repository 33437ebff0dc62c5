using System.Windows;
using System.Windows.Controls;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class DevicePage : Page
{
    public DevicePage(DeviceViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so XAML bindings resolve against the view
        // model at once.
        DataContext = viewModel;
        InitializeComponent();

        // Refresh the device state each time the page is shown.
        Loaded += (_, _) => viewModel.OnNavigatedTo();
    }
}
