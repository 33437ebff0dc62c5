using System.Windows;

using Zenveza.Sms.Core.Settings;

using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Zenveza.Sms.App.Services;

/// <summary>
/// Switches the app between light, dark and "follow the system" — the last option keeps WPF UI's
/// Mica backdrop in sync with the Windows theme live, instead of sticking with whatever it was at
/// start-up.
/// </summary>
public sealed class AppThemeService
{
    private readonly ISettingsStore settings;
    private Window? _watched;

    public AppThemeService(ISettingsStore settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Without a window, falls back to the main window; if that is still null, the system theme is
    /// applied but not watched live.
    /// </summary>
    public void Apply(Window? window = null)
    {
        window ??= System.Windows.Application.Current.MainWindow;

        switch (settings.Current.Theme)
        {
            case AppTheme.Dark:
                // An explicit theme must stop the watcher, or the next Windows theme change would
                // override the user's choice.
                StopWatching();
                ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Dark, WindowBackdropType.Mica, true);
                break;
            case AppTheme.Light:
                StopWatching();
                ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Light, WindowBackdropType.Mica, true);
                break;
            default:
                ApplicationThemeManager.ApplySystemTheme();
                // Watch only once; repeated calls in system mode keep the first watched window and
                // do not add more watchers.
                if (window is not null && _watched is null)
                {
                    SystemThemeWatcher.Watch(window, WindowBackdropType.Mica, true);
                    _watched = window;
                }
                break;
        }
    }

    private void StopWatching()
    {
        if (_watched is null) return;
        SystemThemeWatcher.UnWatch(_watched);
        _watched = null;
    }
}
