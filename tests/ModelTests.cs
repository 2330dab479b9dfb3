/*
 * Checks that AppConfig round-trips through its file with every property intact, and that
 * BelgeListeItem formats a request's code and creation time.
 */
using EImzaClient.Models;

namespace EImzaClient.Tests;

public class ModelTests
{
    [Fact]
    public void AppConfigIsSavedAndLoadedBackThroughItsFile()
    {
        // Redirects the application-data folder, which .NET on Linux takes from XDG_CONFIG_HOME,
        // to a fresh temp directory. Load then starts without a file, and Save never touches the
        // real config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

        var defaults = AppConfig.Load();
        Assert.False(File.Exists(AppConfig.FilePath));
        Assert.Equal(5, defaults.PollingIntervalSeconds);
        Assert.Equal(30, defaults.HttpTimeoutSeconds);
        // Both default URLs are built from the same base, so the hash-list URL starts with it.
        Assert.StartsWith(defaults.EImzaBaseUrl, defaults.TrustedCaHashListUrl);

        new AppConfig { EImzaBaseUrl = "https://imza.example", ApiKey = "anahtar", PollingIntervalSeconds = 12,
            HttpTimeoutSeconds = 7, SkipCaValidation = true, TrustedCaHashListUrl = "https://imza.example/ca" }.Save();
        var loaded = AppConfig.Load();

        Assert.Equal(("https://imza.example", "anahtar", 12, 7, true, "https://imza.example/ca"),
            (loaded.EImzaBaseUrl, loaded.ApiKey, loaded.PollingIntervalSeconds, loaded.HttpTimeoutSeconds,
             loaded.SkipCaValidation, loaded.TrustedCaHashListUrl));
    }

    [Fact]
    public void BelgeListeItemShowsIslemKoduAndDate()
    {
        var created = new DateTime(2026, 3, 1, 9, 30, 0, DateTimeKind.Utc);
        var item = new BelgeListeItem(new SignRequest { RequestId = "3f2a9c1e-77", CreatedAt = created });

        // The expectations fix the format: a long id shows as its upper-cased first segment, while
        // 'ab-12' below stays whole.
        Assert.Equal("3F2A9C1E", item.IslemKodu);
        Assert.Equal(created.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), item.CreatedAtFormatted);
        Assert.Equal("ab-12", new BelgeListeItem(new SignRequest { RequestId = "ab-12" }).IslemKodu);
        // A request left with default CreatedAt is expected to show a dash instead of a date.
        Assert.Equal("—", new BelgeListeItem(new SignRequest { RequestId = "ab-12" }).CreatedAtFormatted);
    }
}
