// Stand-in for the WPF-UI control library, which NuGet does not serve: follows Windows theme changes.
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>Re-applies the Windows theme whenever it changes, for each watched window until it is unwatched.</summary>
public static class SystemThemeWatcher
{
    private static readonly Dictionary<Window, UserPreferenceChangedEventHandler> Handlers = new();

    /// <summary>Starts following the Windows theme for <paramref name="window"/>; the backdrop and accent arguments have no effect in plain WPF.</summary>
    public static void Watch(Window window, WindowBackdropType backdrop, bool updateAccents)
    {
        if (Handlers.ContainsKey(window)) return;
        // A light/dark switch arrives as a General preference change, possibly off the UI thread.
        UserPreferenceChangedEventHandler handler = (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
                window.Dispatcher.BeginInvoke(ApplicationThemeManager.ApplySystemTheme);
        };
        Handlers[window] = handler;
        SystemEvents.UserPreferenceChanged += handler;
    }

    /// <summary>Stops following the Windows theme for <paramref name="window"/>.</summary>
    public static void UnWatch(Window window)
    {
        if (Handlers.Remove(window, out var handler))
            SystemEvents.UserPreferenceChanged -= handler;
    }
}
