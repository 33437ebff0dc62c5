/*
 * The main shell window: it connects the snackbar, the content dialog host and navigation to the
 * injected services, then on Loaded navigates to a start page chosen from a --page argument. It
 * mirrors campaign progress, pause state and outcome onto the taskbar button. Closing is
 * intercepted while a send is running or a scheduled send is pending. Because OnClosing cannot
 * await a prompt, the close is cancelled first and reissued with Close(). The CloseConfirmed flag
 * on the view model lets that second call skip the prompts.
 */
using System.ComponentModel;
using System.Windows;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.App.ViewModels;
using Zenveza.Sms.App.Views.Pages;
using Zenveza.Sms.Core.Data;
using Zenveza.Sms.Core.Sending;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace Zenveza.Sms.App.Views;

public partial class MainWindow : FluentWindow
{
    private readonly MainWindowViewModel _viewModel;
    private readonly CampaignViewModel _campaign;
    private readonly ScheduleStore _schedules;
    private readonly DialogService _dialogs;

    /// <summary>
    /// CampaignService is not stored in a field; it is used only to subscribe to its events.
    /// </summary>
    public MainWindow(
        MainWindowViewModel viewModel,
        CampaignViewModel campaign,
        IServiceProvider services,
        ISnackbarService snackbar,
        IContentDialogService dialogs,
        ScheduleStore schedules,
        DialogService dialogService,
        CampaignService campaigns)
    {
        _viewModel = viewModel;
        _campaign = campaign;
        _schedules = schedules;
        _dialogs = dialogService;
        DataContext = viewModel;

        // The named elements used on the next lines, SnackbarPresenter, RootContentDialog and
        // RootNavigation, exist only after InitializeComponent has run.
        InitializeComponent();
        snackbar.SetSnackbarPresenter(SnackbarPresenter);
        dialogs.SetDialogHost(RootContentDialog);
        RootNavigation.SetServiceProvider(services);

        // Navigation waits for Loaded so the navigation control is ready.
        Loaded += (_, _) => RootNavigation.Navigate(StartPage());
        TrackTaskbarProgress(campaigns);
    }

    /// <summary>
    /// Which page the window opens on, taken from a <c>--page &lt;name&gt;</c> argument.
    /// Anything unrecognised falls back to the campaign page, same as launching with no
    /// args at all.
    /// </summary>
    private static Type StartPage()
    {
        string[] args = Environment.GetCommandLineArgs();
        // The flag is matched ignoring case and its value is lowercased. "--page History" opens
        // HistoryPage, while a trailing "--page" with no value gives null and falls back to
        // CampaignPage.
        int i = Array.FindIndex(args, a => a.Equals("--page", StringComparison.OrdinalIgnoreCase));
        string? page = i >= 0 && i + 1 < args.Length ? args[i + 1].ToLowerInvariant() : null;
        return page switch
        {
            "about" or "license" => typeof(AboutPage),
            "history" => typeof(HistoryPage),
            "schedule" => typeof(SchedulePage),
            "templates" => typeof(TemplatesPage),
            "settings" => typeof(SettingsPage),
            "device" => typeof(DevicePage),
            "blacklist" => typeof(BlacklistPage),
            _ => typeof(CampaignPage),
        };
    }

    /// <summary>Mirror campaign progress onto the taskbar button.</summary>
    private void TrackTaskbarProgress(CampaignService campaigns)
    {
        // Each handler goes through Dispatcher.BeginInvoke, so taskbar properties are set on the
        // UI thread whatever thread raises the event.
        campaigns.ProgressChanged += (_, p) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Guards against division by zero: 30 processed out of 120 gives 0.25, and a total
                // of 0 gives 0.
                Taskbar.ProgressValue = p.Total == 0 ? 0 : (double)p.Processed / p.Total;
                // Paused takes priority. Before the first message is processed the bar is
                // indeterminate, and after that it shows normal progress.
                Taskbar.ProgressState = campaigns.CurrentPause?.IsPaused == true ? System.Windows.Shell.TaskbarItemProgressState.Paused
                    : p.Processed == 0 ? System.Windows.Shell.TaskbarItemProgressState.Indeterminate
                    : System.Windows.Shell.TaskbarItemProgressState.Normal;
                Taskbar.Description = $"Zenveza SMS — {p.Processed}/{p.Total} SMS";
            });

        _campaign.PropertyChanged += (_, e) =>
        {
            // Only reacts while a campaign is busy, so toggling pause when nothing is sending
            // leaves an idle taskbar alone.
            if (e.PropertyName == nameof(CampaignViewModel.IsPaused) && campaigns.IsBusy)
                Dispatcher.BeginInvoke(() => Taskbar.ProgressState = _campaign.IsPaused
                    ? System.Windows.Shell.TaskbarItemProgressState.Paused
                    : System.Windows.Shell.TaskbarItemProgressState.Normal);
        };

        campaigns.Completed += (_, e) => Dispatcher.BeginInvoke(() =>
        {
            // Counts as clean only if the campaign completed and no message failed.
            bool clean = e.Result.Outcome == CampaignOutcome.Completed && e.Result.Failed == 0;
            Taskbar.Description = "Zenveza SMS";
            // If the operator is already looking at the window, don't linger on a stale
            // error badge.
            if (clean || IsActive)
                Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
            else
            {
                // A full red bar marks a campaign that failed or ended early while the window was
                // not active.
                Taskbar.ProgressValue = 1;
                Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Error;
            }
        });

        Activated += (_, _) =>
        {
            // When the window is activated with no campaign running, any leftover error badge is
            // cleared.
            if (!campaigns.IsBusy)
                Taskbar.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
        };
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        // Closing is cancelled immediately, because the confirmation is awaited and the close has
        // to be decided before this method returns.
        if (_campaign.IsSending && !_viewModel.CloseConfirmed)
        {
            e.Cancel = true;
            if (await _campaign.ConfirmCloseWhileSendingAsync())
            {
                _viewModel.CloseConfirmed = true;
                Close();
            }
            return;
        }

        // With a scheduled send pending the window's job isn't done when the user closes it —
        // the scheduler is watching the clock. Minimizing keeps it running; actually exiting
        // is an explicit second choice (the two-button prompt).
        if (!_viewModel.CloseConfirmed && _schedules.NextRunAt() is { } next)
        {
            // Cancelled for the same reason, before the user is asked to choose between minimizing
            // and exiting.
            e.Cancel = true;
            bool keepRunning = await _dialogs.ConfirmAsync(
                "Хуваарьт илгээлт хүлээгдэж байна",
                $"Дараагийн хуваарьт илгээлт {next:yyyy-MM-dd HH:mm}-д. Програм хаагдсан бол илгээгдэхгүй.\n\nЦонхыг багасгаж ажиллуулсан хэвээр үлдээх үү?",
                confirmText: "Багасгах",
                cancelText: "Хаах");
            // Minimizing leaves the process and the scheduler running.
            if (keepRunning) WindowState = WindowState.Minimized;
            else { _viewModel.CloseConfirmed = true; Close(); }
            return;
        }

        // The template is saved only on the path where the close goes ahead.
        _campaign.SaveTemplate();
        base.OnClosing(e);
    }
}
