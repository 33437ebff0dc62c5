/*
 * Binds the schedule view to its view model and has the model refresh each time the page loads.
 */
using System.Windows;
using System.Windows.Controls;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class SchedulePage : Page
{
    public SchedulePage(ScheduleViewModel viewModel)
    {
        // Set before InitializeComponent so the XAML bindings find the view model as they are
        // built.
        DataContext = viewModel;
        InitializeComponent();
        Loaded += (_, _) => viewModel.Refresh();
    }
}
