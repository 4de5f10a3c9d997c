/*
 * Tests for the rules engine and for URLProcessing, the URL cleaning that routing rests on. The
 * helpers build a one-rule AppState and an IncomingContext so each test varies only the input
 * under test. A rule counts as matched when Decide returns its action's decision, and as unmatched
 * when it falls back to PromptAll. Two tests use StubServer so that short-link expansion follows
 * real 301 answers on the loopback address.
 */
using System.Net;
using System.Net.Sockets;
using BrowserChooser.Models;
using BrowserChooser.Services;
using BrowserChooser.Stubs;
using Xunit;

namespace BrowserChooser.Tests;

/// <summary>
/// The rules engine's order and conditions, and the URL cleaning that routing rests on.
/// </summary>
public class RulesEngineTests
{
    private const string Url = "https://docs.example/a";

    /// <summary>
    /// The rule's name and target are the same string, so a decision's TargetID shows which rule
    /// won.
    /// </summary>
    private static Rule OpenRule(string target, int priority = 0, RuleCondition? condition = null, bool enabled = true) =>
        new(Guid.NewGuid(), target, enabled, priority, condition ?? new RuleCondition(), new RuleAction(RuleBehavior.OpenSpecific, target));

    /// <summary>
    /// The second IncomingContext argument is always null here, and the running names go into a set
    /// built without a comparer.
    /// </summary>
    private static IncomingContext Context(string url = Url, ModifierKey[]? held = null, string? api = null, bool isShort = false, string[]? running = null) =>
        new(new Uri(url), null, [.. held ?? []], api, isShort, [.. running ?? []]);

    private static DecisionResult Decide(Rule rule, IncomingContext context, List<BrowserTarget>? browsers = null) =>
        new RulesEngine().Decide(new AppState { Rules = [rule], Browsers = browsers ?? [] }, context);

    [Fact]
    public void HighestEnabledPriorityWinsAndEqualPrioritiesKeepListOrder()
    {
        // Expecting "first" means -5 loses, the disabled 9 is skipped, and of the two at 3 the
        // earlier in the list wins. It also means none of the default rules outranks 3.
        var state = new AppState
        {
            Rules = [.. AppState.Default.Rules, OpenRule("low", -5), OpenRule("off", 9, enabled: false), OpenRule("first", 3), OpenRule("second", 3)]
        };

        Assert.Equal("first", new RulesEngine().Decide(state, Context()).TargetID);
    }

    [Fact]
    public void NoMatchingRulePromptsAll()
    {
        // Context marks the URL as not short, so this condition fails and the engine falls back to
        // PromptAll.
        var rule = OpenRule("x", condition: new RuleCondition(shortURLOnly: true));

        Assert.Equal(DecisionType.PromptAll, Decide(rule, Context()).Type);
    }

    [Theory]
    [InlineData(URLMatchOperator.Contains, "DOCS.example", true)]
    [InlineData(URLMatchOperator.Contains, "mail.example", false)]
    [InlineData(URLMatchOperator.BeginsWith, "HTTPS://docs.", true)]
    [InlineData(URLMatchOperator.BeginsWith, "docs.example", false)]
    [InlineData(URLMatchOperator.EndsWith, "/A", true)]
    [InlineData(URLMatchOperator.EndsWith, "docs.example", false)]
    [InlineData(URLMatchOperator.Equals, "https://DOCS.example/a", true)]
    [InlineData(URLMatchOperator.Equals, "https://docs.example/", false)]
    [InlineData(URLMatchOperator.Regex, @"^https://[a-z]+\.EXAMPLE/", true)]
    [InlineData(URLMatchOperator.Regex, @"^docs", false)]
    [InlineData(URLMatchOperator.Regex, "(", false)]
    public void UrlConditionComparesTheAbsoluteUriIgnoringCase(URLMatchOperator op, string value, bool matches)
    {
        var rule = OpenRule("x", condition: new RuleCondition(urlConditions: [new(op, value)]));

        Assert.Equal(matches, Decide(rule, Context()).Type == DecisionType.Open);
    }

    /// <summary>
    /// With no values, the rule has no URL conditions and matches everything. With two, one match
    /// is enough.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(true, "mail.example", "docs.example")]
    [InlineData(false, "mail.example", "news.example")]
    public void AnyUrlConditionIsEnoughAndNoneMatchesAll(bool matches, params string[] contains)
    {
        var conditions = contains.Select(c => new URLCondition(URLMatchOperator.Contains, c)).ToList();
        var rule = OpenRule("x", condition: new RuleCondition(urlConditions: conditions));

        Assert.Equal(matches, Decide(rule, Context()).Type == DecisionType.Open);
    }

    [Theory]
    [InlineData("Shift", false)]
    [InlineData("Shift,Control,Alt", true)]
    public void EveryRequiredModifierMustBeHeld(string held, bool matches)
    {
        var keys = held.Split(',').Select(Enum.Parse<ModifierKey>).ToArray();
        // Shift alone lacks Alt and fails. Shift, Control and Alt pass, so an extra held key does
        // not stop a match.
        var rule = OpenRule("x", condition: new RuleCondition(requiredModifiers: [ModifierKey.Shift, ModifierKey.Alt]));

        Assert.Equal(matches, Decide(rule, Context(held: keys)).Type == DecisionType.Open);
    }

    /// <summary>
    /// The API name matches ignoring case, and a rule naming an API fails when none is given. A
    /// short-only rule needs isShort. A rule naming a source never matches these contexts.
    /// </summary>
    [Theory]
    [InlineData("best.all", false, null, "BEST.ALL", false, true)]
    [InlineData("best.all", false, null, null, false, false)]
    [InlineData(null, true, null, null, true, true)]
    [InlineData(null, true, null, null, false, false)]
    [InlineData(null, false, "com.apple.mail", null, false, false)]
    public void ApiMethodShortURLAndSourceConditions(string? ruleApi, bool shortOnly, string? source, string? api, bool isShort, bool matches)
    {
        var rule = OpenRule("x", condition: new RuleCondition(sourceBundleID: source, apiMethod: ruleApi, shortURLOnly: shortOnly));

        Assert.Equal(matches, Decide(rule, Context(api: api, isShort: isShort)).Type == DecisionType.Open);
    }

    [Theory]
    [InlineData("chrome", "CHROME", true)]
    [InlineData("chrome", "firefox", false)]
    [InlineData(null, "firefox", true)]
    [InlineData(null, "", false)]
    public void RunningBrowserOnlyLooksForTheTargetOrAnyBrowserByExecutableName(string? target, string running, bool matches)
    {
        // The registry keys are not process names, so a match has to come from the executable
        // path. For firefox that means the name "firefox" must match the path ending in
        // firefox.exe.
        List<BrowserTarget> browsers =
        [
            new("chrome", "Chrome", registryKey: "Google Chrome", executablePath: "/opt/google/chrome/chrome"),
            new("firefox", "Firefox", registryKey: "Firefox-308046B0AF4A39CB", executablePath: "/usr/lib/firefox/firefox.exe"),
        ];
        // With a target, only that browser's executable counts. With a null target, any listed
        // browser does. With no running names at all, nothing matches.
        var rule = new Rule(Guid.NewGuid(), "r", true, 0, new RuleCondition(runningBrowserOnly: true), new RuleAction(RuleBehavior.PromptRunning, target));
        // A set without a comparer, so the engine itself must ignore case.
        var context = Context(running: running.Length > 0 ? [running] : []);

        Assert.Equal(matches, Decide(rule, context, browsers).Type == DecisionType.PromptRunning);
    }

    [Theory]
    [InlineData(RuleBehavior.OpenSpecific, DecisionType.Open)]
    [InlineData(RuleBehavior.BestAll, DecisionType.BestAll)]
    [InlineData(RuleBehavior.BestRunning, DecisionType.BestRunning)]
    [InlineData(RuleBehavior.PromptAll, DecisionType.PromptAll)]
    [InlineData(RuleBehavior.PromptRunning, DecisionType.PromptRunning)]
    [InlineData(RuleBehavior.PromptCustom, DecisionType.PromptCustom)]
    public void ActionGivesItsDecision(RuleBehavior behavior, DecisionType type)
    {
        // Every action carries "x" and ["y", "z"]. The asserts require TargetID only on Open and
        // CustomTargetIDs only on PromptCustom.
        var rule = new Rule(Guid.NewGuid(), "r", true, 0, new RuleCondition(), new RuleAction(behavior, "x", ["y", "z"]));

        var decision = Decide(rule, Context());

        Assert.Equal(type, decision.Type);
        Assert.Equal(type == DecisionType.Open ? "x" : null, decision.TargetID);
        Assert.Equal(type == DecisionType.PromptCustom ? ["y", "z"] : null, decision.CustomTargetIDs);
    }

    /// <summary>
    /// Tracking names are removed ignoring case (FBCLID). The rest keep their order and escapes
    /// (%2F), and the fragment stays. When every parameter goes, as in the second case, the '?'
    /// goes too.
    /// </summary>
    [Theory]
    [InlineData("https://a.example/p?utm_source=x&id=1&FBCLID=y&b=%2F#top", "https://a.example/p?id=1&b=%2F#top")]
    [InlineData("https://a.example/p?utm_medium=m&gclid=g#top", "https://a.example/p#top")]
    [InlineData("https://a.example/p?q=a%20b", "https://a.example/p?q=a%20b")]
    public void StripTrackingParametersKeepsTheRest(string url, string expected)
    {
        Assert.Equal(expected, URLProcessing.StripTrackingParameters(new Uri(url)).AbsoluteUri);
    }

    [Theory]
    [InlineData("https://bit.ly/abc", true)]
    [InlineData("https://WWW.Bit.ly/abc", true)]
    [InlineData("https://go.example/x", true)]
    [InlineData("https://bit.ly.example.com/abc", false)]
    public void IsShortURLKnowsShortenersAndCustomHosts(string url, bool expected)
    {
        Assert.Equal(expected, URLProcessing.IsShortURL(new Uri(url), ["go.example"]));
    }

    [Theory]
    [InlineData(2, 5, 0)]
    [InlineData(2, 1, 1)]
    public async Task ExpandShortURLFollowsRedirectsUpToTheLimit(int hops, int maxRedirects, int expected)
    {
        using var server = new StubServer();
        var chain = new List<Uri> { new(Url) };
        // Each link redirects to the one before it. With 2 hops, chain is [Url, s/1→Url, s/2→s/1],
        // and expansion starts from chain[2]. A limit of 5 reaches chain[0], while a limit of 1
        // stops after one redirect at chain[1].
        for (var i = 0; i < hops; i++) chain.Add(server.Shorten(chain[^1]));

        Assert.Equal(chain[expected], await URLProcessing.ExpandShortURL(chain[^1], maxRedirects, ["127.0.0.1"]));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExpandShortURLKeepsTheURLOnAnErrorAnswerOrNoServer(bool refused)
    {
        using var server = new StubServer();
        var url = new Uri(server.BaseUri, "s/unknown");
        // The unknown key gets a 404. In the refused case, a port is taken and released so nothing
        // listens there. Both cases must return the URL unchanged rather than throw.
        if (refused)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/s/1");
            probe.Stop();
        }

        Assert.Equal(url, await URLProcessing.ExpandShortURL(url, 5, ["127.0.0.1"]));
    }
}
