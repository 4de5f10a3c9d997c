/*
 * Models a routing rule as JSON: a condition saying which incoming links it covers, and an action
 * to take. A condition can hold a single URL test, a list of URL tests, a source id, required
 * modifier keys, an API method and two flags. Every list starts empty instead of null when a rule
 * or condition is built through the parameterless constructors shown here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// One URL test: the operator is applied with Value, and Value defaults to an empty string rather
/// than null.
/// </summary>
public class URLCondition
{
    [JsonPropertyName("op")]
    public URLMatchOperator Op { get; set; }

    [JsonPropertyName("value")]
    public string Value { get; set; } = "";

    public URLCondition() { }

    public URLCondition(URLMatchOperator op, string value)
    {
        Op = op;
        Value = value;
    }
}

/// <summary>
/// The attribute routes JSON reading and writing for this type through RuleConditionConverter
/// instead of the default serializer.
/// </summary>
[JsonConverter(typeof(RuleConditionConverter))]
public class RuleCondition
{
    [JsonPropertyName("url")]
    public URLCondition? Url { get; set; }
    [JsonPropertyName("urlConditions")]
    public List<URLCondition> UrlConditions { get; set; } = new();
    [JsonPropertyName("sourceBundleID")]
    public string? SourceBundleID { get; set; }
    [JsonPropertyName("requiredModifiers")]
    public List<ModifierKey> RequiredModifiers { get; set; } = new();
    [JsonPropertyName("apiMethod")]
    public string? ApiMethod { get; set; }
    [JsonPropertyName("shortURLOnly")]
    public bool ShortURLOnly { get; set; }
    [JsonPropertyName("runningBrowserOnly")]
    public bool RunningBrowserOnly { get; set; }

    /// <summary>
    /// Both lists start empty, the strings and single URL test stay null, and the flags stay false.
    /// </summary>
    public RuleCondition() { }

    /// <summary>
    /// Null list arguments become new empty lists, so a condition built here can be enumerated
    /// without null checks.
    /// </summary>
    public RuleCondition(
        URLCondition? url = null,
        List<URLCondition>? urlConditions = null,
        string? sourceBundleID = null,
        List<ModifierKey>? requiredModifiers = null,
        string? apiMethod = null,
        bool shortURLOnly = false,
        bool runningBrowserOnly = false)
    {
        Url = url;
        UrlConditions = urlConditions ?? new();
        SourceBundleID = sourceBundleID;
        RequiredModifiers = requiredModifiers ?? new();
        ApiMethod = apiMethod;
        ShortURLOnly = shortURLOnly;
        RunningBrowserOnly = runningBrowserOnly;
    }
}

/// <summary>
/// A routing rule: a condition and the action taken when it matches.
/// </summary>
public class Rule
{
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

    /// <summary>
    /// Condition and Action start as new instances, so a rule made by the parameterless constructor
    /// has neither null.
    /// </summary>
    [JsonPropertyName("condition")]
    public RuleCondition Condition { get; set; } = new();

    [JsonPropertyName("action")]
    public RuleAction Action { get; set; } = new();

    public Rule() { }

    /// <summary>
    /// Stores the condition and action references as given. Changing them afterwards through
    /// another reference changes this rule too.
    /// </summary>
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
