using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Zenveza.Sms.Core.Settings;

/// <summary>Тохиргоог хэрэглэгчийн хавтас дахь JSON файлд хадгална.</summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly ILogger<JsonSettingsStore> _logger;
    private readonly object _gate = new();

    public JsonSettingsStore(string path, ILogger<JsonSettingsStore> logger)
    {
        _path = path;
        _logger = logger;
        // Loaded once. Current is get-only, so callers edit this instance and Save writes that
        // same instance back.
        Current = Load();
    }

    /// <summary>The per-user data folder that holds the settings, the database and the logs.</summary>
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenveza SMS");

    public AppSettings Current { get; }

    public event EventHandler? Saved;

    public void Save()
    {
        lock (_gate)
        {
            // A bare file name has an empty directory part, which CreateDirectory rejects;
            // GetFullPath avoids that.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Written beside the file first, so a crash mid-write never leaves a truncated file.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Current, JsonOptions));
            File.Move(temp, _path, overwrite: true);
        }
        // Raised after the lock is released, so handlers do not delay other Save calls.
        Saved?.Invoke(this, EventArgs.Empty);
    }

    private AppSettings Load()
    {
        if (!File.Exists(_path)) return new AppSettings();
        try
        {
            // A file holding only null also gives defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Settings file {Path} could not be read; defaults are used", _path);
            return new AppSettings();
        }
    }
}
