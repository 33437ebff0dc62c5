using System.Windows;
using Zenveza.Sms.App.ViewModels;
using Wpf.Ui.Controls;

namespace Zenveza.Sms.App.Views;

/// <summary>
/// Column-mapping dialog. The ViewModel never sees this concrete type — it just raises
/// CloseRequested, and the window closes with that result.
/// </summary>
public partial class ImportWindow : FluentWindow
{
    public ImportWindow()
    {
        InitializeComponent();

        // Swapping handlers on each DataContext change means an old view model cannot close this
        // window or keep it alive.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ImportViewModel old) old.CloseRequested -= OnCloseRequested;
            if (e.NewValue is ImportViewModel fresh) fresh.CloseRequested += OnCloseRequested;
        };
    }

    private void OnCloseRequested(object? sender, bool accepted)
    {
        // Setting DialogResult already closes a window opened with ShowDialog; Close() covers a
        // modeless Show.
        DialogResult = accepted;
        Close();
    }
}
