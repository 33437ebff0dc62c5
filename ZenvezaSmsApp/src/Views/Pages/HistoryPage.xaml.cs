/*
 * Binds the history view to its view model and has the model refresh each time the page loads.
 */
using System.Windows;
using System.Windows.Controls;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class HistoryPage : Page
{
    public HistoryPage(HistoryViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // Loaded fires again whenever the page is shown again, so Refresh runs on every visit.
        Loaded += (_, _) => viewModel.Refresh();
    }
}
