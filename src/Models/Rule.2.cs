using System;
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// A routing rule: a condition and the action taken when it matches.
/// </summary>
public class Rule
{
    /// <summary>
    /// Serialized as a Guid string; the default rule gets a new Guid each time AppState.Default is
    /// read.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    // Optional emoji shown with the rule.
    [JsonPropertyName("emoji")]
    public string? Emoji { get; set; }

    // Row label — name shown for the rule.
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    // Toggle — when false the rule is skipped entirely.
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    // Order among rules.
    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("condition")]
    public RuleCondition Condition { get; set; } = new();

    [JsonPropertyName("action")]
    public RuleAction Action { get; set; } = new();

    /// <summary>
    /// Parameterless constructor for JSON deserialization; properties then keep their initializers.
    /// </summary>
    public Rule() { }

    public Rule(
        Guid id,
        string name,
        bool isEnabled,
        int priority,
        RuleCondition condition,
        RuleAction action,
        string? emoji = null)
    {
        Id        = id;
        Name      = name;
        IsEnabled = isEnabled;
        Priority  = priority;
        Condition = condition;
        Action    = action;
        Emoji     = emoji;
    }
}
