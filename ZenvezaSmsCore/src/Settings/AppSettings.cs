using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Messaging;
using Zenveza.Sms.Core.Sending;

namespace Zenveza.Sms.Core.Settings;

/// <summary>Интерфэйсийн өнгөний горим.</summary>
public enum AppTheme
{
    /// <summary>
    /// Values are explicit so that stored settings keep their meaning if members are reordered.
    /// </summary>
    System = 0,

    Light = 1,

    Dark = 2
}

/// <summary>Нууц утгыг хамгаалах гэрээ.</summary>
public interface ISecretProtector
{
    /// <summary>Энгийн текстийг хамгаална.</summary>
    string Protect(string plainText);

    /// <summary>Хамгаалсан утгыг буцааж задлана.</summary>
    string Unprotect(string protectedText);
}

/// <summary>Тохиргоог хадгалах сан.</summary>
public interface ISettingsStore
{
    /// <summary>Одоогийн тохиргоо.</summary>
    AppSettings Current { get; }

    /// <summary>Тохиргоог хадгална.</summary>
    void Save();

    /// <summary>Тохиргоо хадгалагдсаны дараа үүснэ.</summary>
    event EventHandler? Saved;
}

/// <summary>Програмын бүх тохиргоо (settings.json).</summary>
public sealed class AppSettings
{
    public GatewayKind Gateway { get; set; } = GatewayKind.Modem;

    /// <summary>Мессеж хоорондын завсар, секундээр.</summary>
    public int DelaySeconds { get; set; } = 3;

    /// <summary>Кирилл текстийг латин болгож илгээх.</summary>
    public bool Transliterate { get; set; } = true;

    public LongMessageMode LongMessages { get; set; } = LongMessageMode.Concatenated;

    public bool Shuffle { get; set; }

    /// <summary>Явцын мэдэгдэл авах дугаар.</summary>
    public string MonitorNumber { get; set; } = string.Empty;

    public MonitorCheckpoints MonitorCheckpoints { get; set; } = MonitorCheckpoints.None;

    public VonageSettings Vonage { get; set; } = new();

    public ModemSettings Modem { get; set; } = new();

    public AppTheme Theme { get; set; } = AppTheme.System;

    public bool StartWithWindows { get; set; }

    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>Түүхийг хадгалах хоног; 0 бол бүгдийг хадгална.</summary>
    public int HistoryRetentionDays { get; set; } = 365;

    /// <summary>Сүүлд ашигласан мессежийн загвар.</summary>
    public string Template { get; set; } = string.Empty;

    /// <summary>Мессеж илгээхгүй дугаарууд.</summary>
    public List<string> Blacklist { get; set; } = [];

    public List<ImportPreset> ImportPresets { get; set; } = [];

    public string? LicenseKey { get; set; }

    /// <summary>Илгээлтийн тохиргоог нэг илгээлтийн сонголт болгоно.</summary>
    public CampaignOptions ToCampaignOptions() => new()
    {
        Shuffle = Shuffle,
        Render = new RenderOptions { Transliterate = Transliterate },
        LongMessages = LongMessages,
        MonitorNumber = MonitorNumber,
        Checkpoints = MonitorCheckpoints,
        DelayBetweenMessages = TimeSpan.FromSeconds(DelaySeconds),
    };
}

/// <summary>Vonage дансны тохиргоо; нууц үг DPAPI-аар хамгаалагдсан.</summary>
public sealed class VonageSettings
{
    public string ApiKey { get; set; } = string.Empty;

    public string ApiSecretProtected { get; set; } = string.Empty;

    public string From { get; set; } = string.Empty;

    public bool IsPostPaid { get; set; }

    public decimal MinimumBalance { get; set; } = 0.20m;
}

/// <summary>GSM модемын холболтын тохиргоо.</summary>
public sealed class ModemSettings
{
    public string PortName { get; set; } = string.Empty;

    public int BaudRate { get; set; } = 115200;

    public int TimeoutMs { get; set; } = 10000;

    public bool AutoConnect { get; set; } = true;
}
