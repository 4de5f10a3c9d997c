using System.Collections.Generic;

namespace BrowserChooser.Services;

/// <summary>
/// The routing decision for one link: its type, the target for Open, and the browsers offered for
/// PromptCustom.
/// </summary>
public sealed record DecisionResult(DecisionType Type, string? TargetID = null, List<string>? CustomTargetIDs = null)
{
    /// <summary>Shows the picker with every visible browser.</summary>
    public static DecisionResult PromptAll { get; } = new(DecisionType.PromptAll);

    /// <summary>Shows the picker with the visible browsers that are running.</summary>
    public static DecisionResult PromptRunning { get; } = new(DecisionType.PromptRunning);

    /// <summary>Opens the top visible browser.</summary>
    public static DecisionResult BestAll { get; } = new(DecisionType.BestAll);

    /// <summary>Opens the top visible running browser, or the top visible one if none runs.</summary>
    public static DecisionResult BestRunning { get; } = new(DecisionType.BestRunning);
}
