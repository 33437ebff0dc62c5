/*
 * Tests JsonSettingsStore against files in a per-test temporary directory. One test saves settings
 * twice, reloads them with a new store, and converts them to campaign options. The other checks
 * that a missing, malformed, empty or "null" file gives the default settings.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Sending;
using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.Core.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// A new temporary directory for each test instance, so tests never share a settings file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenveza-settings-").FullName;

    /// <summary>
    /// Removes the directory and everything the store wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static JsonSettingsStore Store(string path) => new(path, NullLogger<JsonSettingsStore>.Instance);

    [Fact]
    public void Saved_settings_are_read_back_by_a_new_store_and_become_campaign_options()
    {
        // The "sub" folder does not exist yet, so saving must create it.
        var path = Path.Combine(_dir, "sub", "settings.json");
        var store = Store(path);
        var saved = 0;
        store.Saved += (_, _) => saved++;
        var preset = new ImportPreset { Name = "Төлбөр", Columns = [new("A", ColumnRole.Phone, "Утас")], MessageTemplate = "[Нэр]" };
        var s = store.Current;
        s.Gateway = GatewayKind.Vonage;
        s.Transliterate = false;
        s.LongMessages = LongMessageMode.SeparateMessages;
        s.MonitorNumber = "88001122";
        s.MonitorCheckpoints = MonitorCheckpoints.Half | MonitorCheckpoints.Finish;
        s.Vonage.ApiKey = "key";
        s.Vonage.MinimumBalance = 0.5m;
        s.Blacklist.Add("99112233");
        s.ImportPresets.Add(preset);

        store.Save();
        // Changed between the two saves, so the reloaded 7-second delay shows that the second save
        // was written.
        s.DelaySeconds = 7;
        store.Save();
        var loaded = Store(path).Current;

        Assert.Equal(2, saved);
        // After two saves only settings.json is left in the folder, with no extra or temporary
        // files beside it.
        Assert.Equal(["settings.json"], Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
        Assert.Equal((GatewayKind.Vonage, "key", 0.5m), (loaded.Gateway, loaded.Vonage.ApiKey, loaded.Vonage.MinimumBalance));
        Assert.Equal(["99112233"], loaded.Blacklist);
        var read = Assert.Single(loaded.ImportPresets);
        Assert.Equal((preset.Id, "Төлбөр", "[Нэр]"), (read.Id, read.Name, read.MessageTemplate));
        // The preset columns and the preset Id must round-trip unchanged.
        Assert.Equal(preset.Columns, read.Columns);
        // DelaySeconds 7 becomes a 7-second TimeSpan, and Transliterate moves into
        // Render.Transliterate.
        var options = loaded.ToCampaignOptions();
        Assert.Equal((TimeSpan.FromSeconds(7), false, LongMessageMode.SeparateMessages, "88001122", MonitorCheckpoints.Half | MonitorCheckpoints.Finish),
            (options.DelayBetweenMessages, options.Render.Transliterate, options.LongMessages, options.MonitorNumber, options.Checkpoints));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("")]
    [InlineData("null")]
    public void A_missing_or_unreadable_file_gives_defaults(string? content)
    {
        var path = Path.Combine(_dir, "settings.json");
        // A null case writes no file at all. The other cases write malformed JSON, an empty file,
        // or the JSON literal null.
        if (content is not null) File.WriteAllText(path, content);

        var current = Store(path).Current;

        // Defaults: modem gateway, 3-second delay, transliteration on, 365 days of history, and an
        // empty blacklist.
        Assert.Equal((GatewayKind.Modem, 3, true, 365), (current.Gateway, current.DelaySeconds, current.Transliterate, current.HistoryRetentionDays));
        Assert.Empty(current.Blacklist);
    }
}
