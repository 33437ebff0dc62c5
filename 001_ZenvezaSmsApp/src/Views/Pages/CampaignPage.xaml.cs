using System.Windows.Controls;
using Zenveza.Sms.App.ViewModels;

namespace Zenveza.Sms.App.Views.Pages;

public partial class CampaignPage : Page
{
    /// <summary>
    /// Kept as a field though the page reads it only through DataContext.
    /// </summary>
    private readonly CampaignViewModel _viewModel;

    public CampaignPage(CampaignViewModel viewModel)
    {
        // The view model is a singleton, so this page and the main window share the same campaign
        // state.
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }
}
