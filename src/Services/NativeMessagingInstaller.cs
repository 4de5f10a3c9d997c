using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BrowserChooser.Services;

/// <summary>
/// Registers this executable as a native messaging host with Chrome, Edge and Firefox, so that the
/// companion extension may start it.
/// </summary>
public static class NativeMessagingInstaller
{
    /// <summary>The host's name, the same id that the pipe and mutex names carry.</summary>
    public const string HostName = "com.dalvaria.browserchooser";

    /// <summary>The id of the companion extension in Chrome and Edge.</summary>
    public const string ChromiumExtensionId = "foimpekjdbnbefcheneognbdbcpjlagl";

    /// <summary>The id of the companion extension in Firefox.</summary>
    public const string FirefoxExtensionId = "browserchooser@dalvaria.com";

    /// <summary>
    /// Writes the two manifests beside the settings and points each browser's HKCU key at its
    /// manifest. A browser that fails is skipped, since start-up must go on without it.
    /// </summary>
    public static void InstallAll()
    {
        var folder = PersistenceController.DefaultFolder;
        var exe = Environment.ProcessPath!;
        // Chrome and Edge read the same manifest format, so they share one file.
        var chromium = new HostManifest { Path = exe, AllowedOrigins = new[] { $"chrome-extension://{ChromiumExtensionId}/" } };
        var firefox = new HostManifest { Path = exe, AllowedExtensions = new[] { FirefoxExtensionId } };
        var hosts = new[]
        {
            (@"Software\Google\Chrome\NativeMessagingHosts", $"{HostName}.json", chromium),
            (@"Software\Microsoft\Edge\NativeMessagingHosts", $"{HostName}.json", chromium),
            (@"Software\Mozilla\NativeMessagingHosts", $"{HostName}.firefox.json", firefox),
        };

        foreach (var (registryPath, fileName, manifest) in hosts)
        {
            try
            {
                var manifestPath = Path.Combine(folder, fileName);
                Directory.CreateDirectory(folder);
                File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest));
                using var key = Registry.CurrentUser.CreateSubKey($@"{registryPath}\{HostName}");
                key.SetValue(null, manifestPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
            }
        }
    }

    // The manifest format the browsers define; its wire names are theirs, and each browser
    // reads only the list of allowed callers it knows.
    private sealed class HostManifest
    {
        [JsonPropertyName("name")]
        public string Name { get; init; } = HostName;

        [JsonPropertyName("description")]
        public string Description { get; init; } = "Browser Chooser";

        [JsonPropertyName("path")]
        public required string Path { get; init; }

        [JsonPropertyName("type")]
        public string Type { get; init; } = "stdio";

        [JsonPropertyName("allowed_origins")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[]? AllowedOrigins { get; init; }

        [JsonPropertyName("allowed_extensions")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string[]? AllowedExtensions { get; init; }
    }
}
