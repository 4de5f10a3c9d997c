using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BrowserChooser.Models;

namespace BrowserChooser.Services;

/// <summary>
/// Picks what to do with a link: the first enabled rule, by priority, whose conditions all hold.
/// </summary>
public class RulesEngine
{
    /// <summary>
    /// Tries the enabled rules from the highest priority down and turns the action of the first
    /// that matches into a decision; with none matching, the picker shows every browser.
    /// </summary>
    public DecisionResult Decide(AppState state, IncomingContext context)
    {
        // OrderByDescending is a stable sort, so rules of equal priority keep their list order.
        var rule = state.Rules
            .Where(r => r.IsEnabled)
            .OrderByDescending(r => r.Priority)
            .FirstOrDefault(r => Matches(r, state, context));
        if (rule == null) return DecisionResult.PromptAll;

        var action = rule.Action;
        return action.Behavior switch
        {
            RuleBehavior.OpenSpecific => new DecisionResult(DecisionType.Open, action.BrowserTargetID),
            RuleBehavior.BestAll => DecisionResult.BestAll,
            RuleBehavior.BestRunning => DecisionResult.BestRunning,
            RuleBehavior.PromptRunning => DecisionResult.PromptRunning,
            RuleBehavior.PromptCustom => new DecisionResult(DecisionType.PromptCustom, CustomTargetIDs: action.CustomPromptTargetIDs),
            _ => DecisionResult.PromptAll
        };
    }

    /// <summary>
    /// Whether the browser is among the running processes. The running set holds process names
    /// such as "chrome", so the browser is known by its executable's file name, not by its
    /// registry key, which discovery fills with the Start-menu client name.
    /// </summary>
    public static bool IsRunning(BrowserTarget browser, HashSet<string> runningProcessNames)
    {
        return browser.ExecutablePath != null
            && runningProcessNames.Contains(Path.GetFileNameWithoutExtension(browser.ExecutablePath), StringComparer.OrdinalIgnoreCase);
    }

    private static bool Matches(Rule rule, AppState state, IncomingContext context)
    {
        var condition = rule.Condition;
        var url = context.Url.AbsoluteUri;
        var targetID = rule.Action.BrowserTargetID;
        return (condition.UrlConditions.Count == 0 || condition.UrlConditions.Any(c => MatchesUrl(c, url)))
            && (condition.SourceBundleID == null || condition.SourceBundleID == context.SourceBundleID)
            && condition.RequiredModifiers.All(context.Modifiers.Contains)
            && (condition.ApiMethod == null || string.Equals(condition.ApiMethod, context.ApiMethod, StringComparison.OrdinalIgnoreCase))
            && (!condition.ShortURLOnly || context.IsShortURL)
            // With no target browser, any browser of the state running is enough.
            && (!condition.RunningBrowserOnly || state.Browsers.Any(b => (targetID == null || b.Id == targetID) && IsRunning(b, context.RunningBrowsers)));
    }

    private static bool MatchesUrl(URLCondition condition, string url)
    {
        const StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
        switch (condition.Op)
        {
            case URLMatchOperator.Contains: return url.Contains(condition.Value, ignoreCase);
            case URLMatchOperator.BeginsWith: return url.StartsWith(condition.Value, ignoreCase);
            case URLMatchOperator.EndsWith: return url.EndsWith(condition.Value, ignoreCase);
            case URLMatchOperator.Equals: return string.Equals(url, condition.Value, ignoreCase);
            case URLMatchOperator.Regex:
                // A pattern that doesn't parse (RegexParseException is an ArgumentException) never
                // matches, rather than failing the whole decision.
                try { return Regex.IsMatch(url, condition.Value, RegexOptions.IgnoreCase); }
                catch (ArgumentException) { return false; }
            default: return false;
        }
    }
}
