using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// The prompt-window visual settings: window tint (backgroundColor hex string +
/// opacity), the Liquid Glass toggle, and blur radius.
/// </summary>
public class PromptStyleSettings
{
    // Backdrop tint colour as a hex string.
    [JsonPropertyName("backgroundColor")]
    public string BackgroundColor { get; set; } = "#FFFFFF";

    // Window tint opacity.
    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 0.95;

    // Liquid Glass rendering toggle.
    [JsonPropertyName("enableLiquidGlass")]
    public bool EnableLiquidGlass { get; set; }

    // Blur applied behind a translucent window. Defaults to 20.
    [JsonPropertyName("blurRadius")]
    public double BlurRadius { get; set; } = 20.0;

    /// <summary>
    /// Used by deserialization; missing JSON fields keep the property initializer values.
    /// </summary>
    public PromptStyleSettings() { }

    /// <summary>
    /// Defaults match the initializers, so new PromptStyleSettings() and this with no arguments
    /// agree.
    /// </summary>
    public PromptStyleSettings(string backgroundColor = "#FFFFFF", double opacity = 0.95, bool enableLiquidGlass = false, double blurRadius = 20.0)
    {
        BackgroundColor = backgroundColor;
        Opacity = opacity;
        EnableLiquidGlass = enableLiquidGlass;
        BlurRadius = blurRadius;
    }

    /// <summary>
    /// Out-of-box defaults — matches the property initializers (white, 0.95
    /// opacity, Liquid Glass off, 20 blur).
    /// </summary>
    public static PromptStyleSettings Default => new();

}
