using System.Text.Json;
using BrowserChooser.Models;
using BrowserChooser.Services;
using Xunit;

namespace BrowserChooser.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bc-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    // Wired as AppEnvironment does, over the temporary folder.
    private (AppStore Store, BackupController Backups) Launch()
    {
        var persistence = new PersistenceController(_dir);
        var backups = new BackupController(_dir);
        persistence.BackupController = backups;
        return (new AppStore(persistence, launchAtLoginController: null, backupController: backups), backups);
    }

    private string StateFile => Path.Combine(_dir, "state.json");

    [Fact]
    public void UpdateThenFlush_IsWhatTheNextLaunchLoads()
    {
        var store = Launch().Store;
        Assert.Equal("Default", Assert.Single(store.State.Rules).Name);

        store.Update(s =>
        {
            s.Rules.Add(new Rule(Guid.NewGuid(), "Work", true, 5,
                new RuleCondition(
                    urlConditions: [new(URLMatchOperator.BeginsWith, "https://intra."), new(URLMatchOperator.Regex, @"\.corp$")],
                    requiredModifiers: [ModifierKey.Alt, ModifierKey.Command]),
                new RuleAction(RuleBehavior.OpenSpecific, "edge"), emoji: "💼"));
            s.Browsers.Add(new BrowserTarget("edge", "Edge", "msedge", @"C:\Edge\msedge.exe", new BrowserProfile("Profile 1", "Work"), sortIndex: 3, alias: "Job"));
            s.Settings.LaunchAtLogin = true;
            s.Settings.PromptBrowserCount = 4;
            s.LastOpen = new LastOpenRecord("https://intra.corp/", "Edge", "edge", IncomingURLSource.CommandLineArgs, DateTime.UtcNow);
        });
        store.FlushPendingWrite();

        var loaded = Launch().Store.State;
        Assert.Equal(JsonSerializer.Serialize(store.State), JsonSerializer.Serialize(loaded));
        Assert.Equal([ModifierKey.Alt, ModifierKey.Command], loaded.Rules[1].Condition.RequiredModifiers);
    }

    // Each launch makes two saves; only the file as it was at launch is backed up. Launches 2..12
    // back up icon sizes 11, 21 .. 111, of which the newest ten stay (21 .. 111).
    [Theory]
    [InlineData(0, 111)]
    [InlineData(1, 101)]
    [InlineData(10, 64)] // no backup parses: the defaults
    public void UnreadableStateFile_IsKept_AndNewestGoodBackupLoads(int unreadableBackups, int expectedIconSize)
    {
        BackupController backups = null!;
        for (var run = 1; run <= 12; run++)
        {
            (var store, backups) = Launch();
            store.Update(s => s.Settings.PromptIconSize = run * 10);
            store.FlushPendingWrite();
            store.Update(s => s.Settings.PromptIconSize = run * 10 + 1);
            store.FlushPendingWrite();
        }
        Assert.Equal(10, backups.ListBackups().Count);

        const string garbage = "{ \"rules\": [ oops";
        File.WriteAllText(StateFile, garbage);
        foreach (var backup in backups.ListBackups().Take(unreadableBackups)) File.WriteAllText(backup, "null");

        Assert.Equal(expectedIconSize, Launch().Store.State.Settings.PromptIconSize);
        Assert.Single(Directory.GetFiles(_dir), f => File.ReadAllText(f) == garbage);
        // The restored state stays in place for a launch that follows a run with no save.
        Assert.Equal(expectedIconSize, Launch().Store.State.Settings.PromptIconSize);
    }

    [Fact]
    public void BurstFromManyThreads_IsWrittenLaterWithoutFlush_AndLosesNoChange()
    {
        var store = Launch().Store;
        // Each change reads, then writes, as the discovery merge does: without the lock, updates
        // from threads at once are lost. Own threads, since the busy test pool may run a
        // Parallel.For on one.
        var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
        {
            for (var i = 0; i < 25; i++)
                store.Update(s =>
                {
                    var next = s.Settings.PromptIconSize + 1;
                    Thread.Sleep(1);
                    s.Settings.PromptIconSize = next;
                });
        })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        Assert.False(File.Exists(StateFile), "a burst must be written a moment later, not at each update");

        for (var waited = 0; !File.Exists(StateFile) && waited < 10_000; waited += 50) Thread.Sleep(50);
        Assert.Equal(64 + 100, Launch().Store.State.Settings.PromptIconSize);
    }
}
