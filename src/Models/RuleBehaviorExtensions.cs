/*
 * Maps each rule behavior to the label shown for it. A value with no listed label falls back to
 * its enum member name through ToString.
 */
namespace BrowserChooser.Models;

public static class RuleBehaviorExtensions
{
    public static string GetDisplayName(this RuleBehavior behavior) => behavior switch
    {
        RuleBehavior.OpenSpecific => "Open in specific browser",
        RuleBehavior.BestAll => "Open in top browser",
        RuleBehavior.BestRunning => "Open in top running browser",
        RuleBehavior.PromptAll => "Prompt with all browsers",
        RuleBehavior.PromptRunning => "Prompt with running browsers",
        RuleBehavior.PromptCustom => "Prompt with selected browsers",
        _ => behavior.ToString()
    };
}
