/*
 * Holds the client's settings and keeps them as indented JSON in EImzaClient/config.json under the
 * user's application-data folder. Load returns defaults when the file is absent or deserializes to
 * null, and Save creates the folder before writing.
 */
using System.IO;
using System.Text.Json;

namespace EImzaClient.Models;

/// <summary>
/// Uygulama ayarları; kullanıcının uygulama verisi klasöründe JSON olarak saklanır.
/// </summary>
public class AppConfig
{
    private const string DefaultBaseUrl = "http://localhost:5080";

    public string EImzaBaseUrl { get; set; } = DefaultBaseUrl;
    public string ApiKey { get; set; } = "";
    public int PollingIntervalSeconds { get; set; } = 5;
    public int HttpTimeoutSeconds { get; set; } = 30;
    public bool SkipCaValidation { get; set; }
    /// <summary>
    /// Built from the same default as EImzaBaseUrl, so changing the base URL does not move this
    /// one, and each must be set on its own.
    /// </summary>
    public string TrustedCaHashListUrl { get; set; } = DefaultBaseUrl + "/api/trusted-ca-hashes";

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EImzaClient", "config.json");

    /// <summary>
    /// Dosya yoksa varsayılan ayarlar döner.
    /// </summary>
    public static AppConfig Load()
        => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig()
            : new AppConfig();

    public void Save()
    {
        // WriteAllText fails on a missing directory, so the EImzaClient folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
