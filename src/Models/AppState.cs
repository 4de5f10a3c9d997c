using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// One settings/rules profile — "Last Open" metadata plus its own Browsers,
/// Rules, and Settings.
/// </summary>
public class AppState
{
    [JsonPropertyName("lastOpen")]
    public LastOpenRecord? LastOpen { get; set; }

    [JsonPropertyName("browsers")]
    public List<BrowserTarget> Browsers { get; set; } = new();

    [JsonPropertyName("rules")]
    public List<Rule> Rules { get; set; } = new();

    [JsonPropertyName("settings")]
    public AppSettings Settings { get; set; } = AppSettings.Default;

    public AppState() { }

    // Fresh-install default — one catch-all rule that prompts with all browsers,
    // at priority Int32.MinValue.
    public static AppState Default => new()
    {
        Browsers = new()
        {
            // Empty on first launch.
        },
        Rules = new()
        {
            new Rule(
                id: Guid.NewGuid(),
                name: "Default",
                isEnabled: true,
                priority: int.MinValue,
                condition: new RuleCondition(),
                action: new RuleAction(RuleBehavior.PromptAll))
        },
        Settings = AppSettings.Default,
        LastOpen = null
    };

    /// <summary>
    /// A pristine AppState for in-process tests — the default rule with two mock
    /// browsers. The app itself uses <see cref="Default"/>.
    /// </summary>
    public static AppState TestDefault => new()
    {
        Browsers = new()
        {
            BrowserTarget.Mock("mock-a", "Test Browser A", 0),
            BrowserTarget.Mock("mock-b", "Test Browser B", 1)
        },
        Rules    = AppState.Default.Rules,
        Settings = AppSettings.Default,
        LastOpen = null
    };
}
