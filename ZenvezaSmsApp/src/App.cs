/*
 * Builds the application host: it clears the default logging providers and logs to debug output
 * and to a "logs" folder, and it registers stores, services, the main window, pages and view
 * models as singletons, with only the import dialog pair transient. Main runs the Velopack hooks
 * first, then allows one running copy per data directory through a named mutex before it starts
 * WPF. OnStartup starts the host and shows the main window, then tidies history, starts the
 * scheduler, tries to auto-connect and may check for updates. OnExit disposes the scheduler and
 * the modem service before stopping the host.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.App.ViewModels;
using Zenveza.Sms.App.Views;
using Zenveza.Sms.App.Views.Pages;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Data;
using Zenveza.Sms.Core.Licensing;
using Zenveza.Sms.Core.Settings;
using Zenveza.Sms.Core.Sending;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velopack;
using Wpf.Ui;

namespace Zenveza.Sms.App;

public partial class App : Application
{
    /// <summary>
    /// Read in two places: Main skips the "already running" message box when a second copy gets it,
    /// and OnStartup opens the window minimized.
    /// </summary>
    public const string MinimizedArgument = "--minimized";

    /// <summary>
    /// Data directory shared by the settings, the database and the logs.
    /// </summary>
    private static readonly string DataDirectory = JsonSettingsStore.DefaultDirectory;

    /// <summary>
    /// The mutex is held in a static field so it stays referenced, and owned, for the whole time
    /// Run is blocking; it is released after Run returns.
    /// </summary>
    private static Mutex? _singleInstance;

    /// <summary>
    /// This is a field initializer, so the host is built when App is constructed, which in Main
    /// happens only after the single-instance check succeeds.
    /// </summary>
    private readonly IHost _host = Host.CreateDefaultBuilder()
        .ConfigureLogging(logging =>
        {
            logging.ClearProviders();
            logging.AddDebug();
            logging.AddProvider(new FileLoggerProvider(Path.Combine(DataDirectory, "logs")));
        })
        .ConfigureServices((_, services) =>
        {
            services.AddSingleton<ISettingsStore>(sp =>
                new JsonSettingsStore(Path.Combine(DataDirectory, "settings.json"),
                    sp.GetRequiredService<ILogger<JsonSettingsStore>>()));

            // The database lives in the same directory as the settings file and the logs.
            services.AddSingleton(_ => new AppDatabase(Path.Combine(DataDirectory, "zenveza.db")));
            services.AddSingleton<HistoryStore>();
            services.AddSingleton<ScheduleStore>();
            services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
            services.AddSingleton<ContactImporter>();
            services.AddSingleton<CampaignRunner>();

            // Both named clients time out after 30 seconds. The license client is created once and
            // handed to the singleton LicenseApiClient, which keeps it.
            services.AddHttpClient("vonage", c => c.Timeout = TimeSpan.FromSeconds(30));
            services.AddHttpClient("license", c => c.Timeout = TimeSpan.FromSeconds(30));
            services.AddSingleton(sp => new LicenseApiClient(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient("license"),
                LicenseService.ApiUrl));

            services.AddSingleton<ModemService>();

            services.AddSingleton<ModemGateway>();
            services.AddSingleton<GatewayProvider>();
            services.AddSingleton<CampaignService>();
            services.AddSingleton<SchedulerService>();
            services.AddSingleton<NotificationService>();
            services.AddSingleton<UpdateService>();
            services.AddSingleton<LicenseService>();
            services.AddSingleton<AppThemeService>();
            services.AddSingleton<DialogService>();

            services.AddSingleton<ISnackbarService, SnackbarService>();
            services.AddSingleton<IContentDialogService, ContentDialogService>();
            // The window, the pages and their view models are singletons, so navigating back to a
            // page returns the same instance with its state intact.
            services.AddSingleton<MainWindow>();
            services.AddSingleton<MainWindowViewModel>();

            services.AddSingleton<CampaignPage>();
            services.AddSingleton<CampaignViewModel>();
            services.AddSingleton<TemplatesPage>();
            services.AddSingleton<TemplatesViewModel>();
            services.AddSingleton<SchedulePage>();
            services.AddSingleton<ScheduleViewModel>();
            services.AddSingleton<HistoryPage>();
            services.AddSingleton<HistoryViewModel>();
            services.AddSingleton<DevicePage>();
            services.AddSingleton<DeviceViewModel>();
            services.AddSingleton<BlacklistPage>();
            services.AddSingleton<BlacklistViewModel>();
            services.AddSingleton<SettingsPage>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<AboutPage>();
            services.AddSingleton<AboutViewModel>();

            // Transient, because a closed WPF window cannot be shown again; each import gets a
            // fresh window and view model.
            services.AddTransient<ImportWindow>();
            services.AddTransient<ImportViewModel>();
        })
        .Build();

    /// <summary>
    /// This casts Application.Current to App, so it only works once the App instance exists.
    /// </summary>
    public static IServiceProvider Services => ((App)Current)._host.Services;

    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack hooks must run before anything else; they handle the
        // install/update/uninstall invocations and exit immediately.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => NotificationService.Uninstall())
            .Run();

        // Single instance per data directory — two copies on the same COM port
        // would just tug-of-war over the modem.
        var id = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(DataDirectory.ToUpperInvariant()))[..8]);
        // The name is under Local\, so it is scoped to the user session. The id is the first 8
        // bytes of the SHA-256 hash of the upper-cased directory, giving 16 hex characters, so
        // paths that differ only by letter case share one mutex. The first flag is false when
        // another process already owns the mutex.
        _singleInstance = new Mutex(true, $@"Local\Zenveza.SMS.App.{id}", out var first);
        if (!first)
        {
            // A second copy started with --minimized, for example at autostart, exits silently;
            // one started by hand is told the app is already running.
            if (!args.Contains(MinimizedArgument))
                MessageBox.Show(
                    "Zenveza SMS аль хэдийн ажиллаж байна (taskbar-аас харна уу).",
                    "Zenveza SMS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
        _singleInstance.ReleaseMutex();
    }

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        await _host.StartAsync();

        // The window is resolved from the container, so its constructor gets its injected
        // dependencies. The theme is applied and the minimized state is set before Show, so the
        // window never appears with the wrong look.
        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        Services.GetRequiredService<AppThemeService>().Apply(window);
        if (e.Args.Contains(MinimizedArgument))
            window.WindowState = WindowState.Minimized;
        window.Show();

        // History housekeeping runs before the scheduler starts, so no run marked as interrupted
        // is mistaken for a live one.
        InitializeData();
        // Resolving this singleton only constructs it, so its constructor runs at startup.
        Services.GetRequiredService<NotificationService>();
        Services.GetRequiredService<SchedulerService>().Start();

        // Background work that must not delay the UI.
        await Services.GetRequiredService<DeviceViewModel>().TryAutoConnectAsync();
        if (Services.GetRequiredService<ISettingsStore>().Current.AutoCheckUpdates)
        {
            // The update check waits 15 seconds after auto-connect finishes.
            await Task.Delay(TimeSpan.FromSeconds(15));
            await Services.GetRequiredService<UpdateService>().CheckInBackgroundAsync();
        }
    }

    /// <summary>
    /// Startup data housekeeping — anything Running at last exit was interrupted by
    /// definition, so it's closed out before the history page ever queries it. Then the
    /// retention cut, which only runs when a retention period above 0 days is set.
    /// A failure here is logged and otherwise ignored: empty history beats not
    /// launching.
    /// </summary>
    private static void InitializeData()
    {
        // Resolved outside the try so that the catch block can use it.
        var startupLog = Services.GetRequiredService<ILogger<App>>();
        try
        {
            var history = Services.GetRequiredService<HistoryStore>();
            history.CloseInterrupted();

            var days = Services.GetRequiredService<ISettingsStore>().Current.HistoryRetentionDays;
            // Zero or a negative value turns off pruning. Prune returns the number of rows it
            // removed, and that number is logged only when it is nonzero.
            if (days > 0)
            {
                var pruned = history.Prune(TimeSpan.FromDays(days));
                if (pruned > 0)
                    startupLog.LogInformation("Pruned {Count} old history rows", pruned);
            }
        }
        catch (Exception ex)
        {
            startupLog.LogError(ex, "History initialisation failed");
        }
    }

    private async void OnExit(object sender, ExitEventArgs e)
    {
        // The scheduler is disposed first and the modem second. Stopping the host is capped at 2
        // seconds so that exit cannot hang.
        Services.GetRequiredService<SchedulerService>().Dispose();
        Services.GetRequiredService<ModemService>().Dispose();
        await _host.StopAsync(TimeSpan.FromSeconds(2));
        _host.Dispose();
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Services.GetRequiredService<ILogger<App>>().LogError(e.Exception, "Unhandled UI exception");
        MessageBox.Show(
            $"Тодорхойгүй алдаа гарлаа:\n\n{e.Exception.Message}\n\nДэлгэрэнгүйг {Path.Combine(DataDirectory, "logs")} хавтсаас харна уу.",
            "Zenveza SMS", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the error has been
        // logged and shown.
        e.Handled = true;
    }
}
