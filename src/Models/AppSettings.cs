using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// Appearance mode applied to the prompt window. Wire vocabulary:
/// <c>"system"</c> / <c>"light"</c> / <c>"dark"</c>.
/// </summary>
[JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<PromptAppearance>))]
public enum PromptAppearance
{
    [JsonStringEnumMemberName("system")] System,
    [JsonStringEnumMemberName("light")]  Light,
    [JsonStringEnumMemberName("dark")]   Dark
}

[JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ExpandShortURLsMode>))]
public enum ExpandShortURLsMode
{
    /// <summary>
    /// Persisted wire names; renaming breaks saved settings.
    /// </summary>
    [JsonStringEnumMemberName("knownServices")]
    KnownServices,
    [JsonStringEnumMemberName("always")]
    Always,
    [JsonStringEnumMemberName("never")]
    Never
}

/// <summary>
/// Missing JSON fields fall back to the property initializers, not to Default, so most bools read
/// as false and PromptIconSize as 0; only CheckForUpdates, PromptStyleSettings and
/// CustomShortURLHosts have non-zero initializers.
/// </summary>
public class AppSettings
{
    [JsonPropertyName("stripTrackingParameters")]
    public bool StripTrackingParameters { get; set; }

    [JsonPropertyName("expandShortURLsMode")]
    public ExpandShortURLsMode ExpandShortURLsMode { get; set; }

    [JsonPropertyName("promptStyle")]
    public PromptStyle PromptStyle { get; set; }

    [JsonPropertyName("launchAtLogin")]
    public bool LaunchAtLogin { get; set; }

    // Whether the tray icon is shown.
    [JsonPropertyName("showMenuBarIcon")]
    public bool ShowMenuBarIcon { get; set; }

    // Whether browser names appear as text next to the icons.
    [JsonPropertyName("showBrowserNames")]
    public bool ShowBrowserNames { get; set; }

    // Whether the URL line is shown on the prompt window.
    [JsonPropertyName("showURL")]
    public bool ShowURL { get; set; }

    // Prompt icon size in pixels.
    [JsonPropertyName("promptIconSize")]
    public int PromptIconSize { get; set; }

    // Number of browsers shown in the prompt, if limited.
    [JsonPropertyName("promptBrowserCount")]
    public int? PromptBrowserCount { get; set; }

    // Light/dark appearance of the prompt window.
    [JsonPropertyName("promptAppearance")]
    public PromptAppearance PromptAppearance { get; set; }

    [JsonPropertyName("promptStyleSettings")]
    public PromptStyleSettings PromptStyleSettings { get; set; } = PromptStyleSettings.Default;

    // Extra hosts treated as URL shorteners.
    [JsonPropertyName("customShortURLHosts")]
    public List<string> CustomShortURLHosts { get; set; } = new();

    // Check for new versions automatically.
    [JsonPropertyName("checkForUpdates")]
    public bool CheckForUpdates { get; set; } = true;

    public AppSettings() { }

    // Factory defaults for a fresh profile / first launch.
    public static AppSettings Default => new()
    {
        StripTrackingParameters = true,
        ExpandShortURLsMode     = ExpandShortURLsMode.KnownServices,
        PromptStyle             = PromptStyle.Row,
        LaunchAtLogin           = false,
        ShowMenuBarIcon         = true,
        ShowBrowserNames        = true,
        ShowURL                 = true,
        PromptIconSize          = 64,
        PromptBrowserCount      = null,
        PromptAppearance        = PromptAppearance.System,
        PromptStyleSettings     = PromptStyleSettings.Default,
        CustomShortURLHosts     = new(),
        CheckForUpdates         = true
    };
}
