using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrowserChooser.Models;

/// <summary>
/// The prompt layout used when a rule resolves to "show me the picker".
/// </summary>
[JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<PromptStyle>))]
public enum PromptStyle
{
    [JsonStringEnumMemberName("row")]    Row,
    [JsonStringEnumMemberName("circle")] Circle
}

/// <summary>
/// What a rule does when its condition matches.
/// </summary>
[JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<RuleBehavior>))]
public enum RuleBehavior
{
    /// <summary>
    /// Wire strings are persisted in rule files; renaming one breaks decoding of saved rules.
    /// </summary>
    [JsonStringEnumMemberName("openSpecific")]  OpenSpecific,
    [JsonStringEnumMemberName("bestAll")]       BestAll,
    [JsonStringEnumMemberName("bestRunning")]   BestRunning,
    [JsonStringEnumMemberName("promptAll")]     PromptAll,
    [JsonStringEnumMemberName("promptRunning")] PromptRunning,
    [JsonStringEnumMemberName("promptCustom")]  PromptCustom
}

/// <summary>
/// The action a <see cref="Rule"/> takes. The browser target is referenced by ID;
/// <see cref="CustomPromptTargetIDs"/> restricts a custom prompt.
/// </summary>
public class RuleAction
{
    [JsonPropertyName("behavior")]
    public RuleBehavior Behavior { get; set; }

    [JsonPropertyName("browserTargetID")]
    public string? BrowserTargetID { get; set; }

    // Browsers offered by a custom prompt.
    [JsonPropertyName("customPromptTargetIDs")]
    public List<string> CustomPromptTargetIDs { get; set; } = new();

    /// <summary>
    /// Parameterless constructor for JSON deserialization.
    /// </summary>
    public RuleAction() { }

    /// <summary>
    /// Only PromptCustom is shown here to use the custom target list; BrowserTargetID is optional
    /// for other behaviors.
    /// </summary>
    public RuleAction(RuleBehavior behavior, string? browserTargetID = null, List<string>? customPromptTargetIDs = null)
    {
        Behavior              = behavior;
        BrowserTargetID       = browserTargetID;
        CustomPromptTargetIDs = customPromptTargetIDs ?? new();
    }
}
