using Microsoft.Win32;

namespace Zenveza.Sms.App.Services;

/// <summary>Windows-д нэвтрэх үед програмыг багасгасан байдлаар эхлүүлэх бүртгэл.</summary>
public static class WindowsStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Zenveza SMS";

    /// <summary>Whether the current user's run-at-sign-in entry exists.</summary>
    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is not null;
        }
    }

    /// <summary>Adds or removes the run-at-sign-in entry.</summary>
    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {App.MinimizedArgument}");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
