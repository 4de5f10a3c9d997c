using System.Diagnostics;
using BrowserChooser.Models;
using BrowserChooser.Services;
using BrowserChooser.Stubs;
using Xunit;

namespace BrowserChooser.Tests;

/// <summary>
/// Links routed through URLRouter as App joins it: a store over a temporary folder, the test
/// prompt, and test mode, in which an open is only recorded in LastOpen.
/// </summary>
public sealed class RoutingTests : IDisposable
{
    private const string Docs = "https://docs.example/page?id=7";

    private readonly string _dir = Directory.CreateTempSubdirectory("routing-").FullName;
    private readonly AppStore _store;
    private readonly TestPromptController _prompt = new();
    private readonly URLRouter _router;

    public RoutingTests()
    {
        Environment.SetEnvironmentVariable("BROWSER_CHOOSER_TEST_MODE", "1");
        var persistence = new PersistenceController(_dir);
        var backups = new BackupController(_dir);
        persistence.BackupController = backups;
        _store = new AppStore(persistence, launchAtLoginController: null, backupController: backups);
        _store.Update(state =>
        {
            // List order differs from SortIndex order, and one browser is hidden.
            state.Browsers =
            [
                new("edge", "Edge", sortIndex: 2),
                new("firefox", "Firefox", sortIndex: 0),
                new("hidden", "Hidden", isHidden: true, sortIndex: 1),
                new("chrome", "Chrome", sortIndex: 1),
            ];
            state.Rules.Add(new Rule(Guid.NewGuid(), "Docs", true, 0,
                new RuleCondition(urlConditions: [new(URLMatchOperator.Contains, "docs.example")]),
                new RuleAction(RuleBehavior.OpenSpecific, "edge")));
        });
        _router = new URLRouter(_store, _prompt);
    }

    public void Dispose()
    {
        _store.FlushPendingWrite();
        Directory.Delete(_dir, recursive: true);
    }

    private Task Route(string url) => _router.HandleIncomingURLAsync(new Uri(url), IncomingURLSource.CommandLineArgs);

    [Fact]
    public async Task MatchingRuleOpensItsBrowser()
    {
        await Route(Docs);

        Assert.False(_prompt.IsPresented);
        Assert.Equal(("edge", Docs), (_store.State.LastOpen?.BrowserID, _store.State.LastOpen?.Url));
    }

    [Fact]
    public async Task UnmatchedLinkPromptsVisibleBrowsersInSortOrderAndRecordsTheChoice()
    {
        await Route("https://other.example/");

        Assert.Equal(["firefox", "chrome", "edge"], _prompt.Candidates.Select(b => b.Id));
        Assert.Null(_store.State.LastOpen);
        _prompt.Choose(_prompt.Candidates[1]);
        Assert.Equal(("chrome", "https://other.example/"), (_store.State.LastOpen?.BrowserID, _store.State.LastOpen?.Url));
    }

    [Fact]
    public async Task ShortLinkIsExpandedStrippedAndRoutedByTheExpandedURL()
    {
        using var server = new StubServer();
        _store.Update(state => state.Settings.CustomShortURLHosts = ["127.0.0.1"]);
        var shortLink = server.Shorten(new Uri(Docs + "&utm_source=feed&fbclid=x"));

        // The short link carries no "docs.example", so only the expanded URL can match the rule.
        await Route(shortLink.AbsoluteUri);

        Assert.Equal(("edge", Docs), (_store.State.LastOpen?.BrowserID, _store.State.LastOpen?.Url));
    }

    [Fact]
    public async Task BestAllApiSkipsTheRules()
    {
        // The target's own escapes (an ampersand and a percent sign in a value) stay escaped.
        var target = Docs + "&q=a%26b%25";
        await Route("x-browser-chooser://best.all/?url=" + Uri.EscapeDataString(target));

        Assert.Equal(("firefox", target), (_store.State.LastOpen?.BrowserID, _store.State.LastOpen?.Url));
    }

    [Fact]
    public async Task BookmarkletPromptSkipsTheRules()
    {
        await Route("x-browser-chooser://prompt.all/" + Uri.EscapeDataString(Docs));

        Assert.Equal(new Uri(Docs), _prompt.CurrentUrl);
        Assert.Equal(["firefox", "chrome", "edge"], _prompt.Candidates.Select(b => b.Id));
        Assert.Null(_store.State.LastOpen);
    }

    [Fact]
    public async Task BestRunningOpensTheBrowserWhoseExecutableIsRunning()
    {
        // A process named "chrome", one of the names the router looks for, made from sleep.
        var exe = Path.Combine(_dir, "chrome");
        File.Copy("/bin/sleep", exe);
        using var process = Process.Start(exe, "60");
        try
        {
            // Discovery would give the Start-menu name as the key, which no process is called.
            _store.Update(state =>
            {
                var chrome = state.Browsers.Single(b => b.Id == "chrome");
                chrome.RegistryKey = "Google Chrome";
                chrome.ExecutablePath = exe;
            });

            await Route("x-browser-chooser://best.running/?url=" + Uri.EscapeDataString(Docs));

            Assert.Equal("chrome", _store.State.LastOpen?.BrowserID);
        }
        finally
        {
            process.Kill();
        }
    }
}
