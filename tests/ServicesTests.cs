/*
 * Tests for Chromium profile discovery and the update check, run against a temporary folder.
 * Install and WriteLocalState lay out a vendor's "Application" executable and its "User Data/Local
 * State" file. Each Chromium profile becomes its own browser target, and any missing piece yields
 * none. The update tests serve a JSON feed through StubServer. BROWSER_CHOOSER_UPDATE_URL points
 * UpdateService at that feed, and Dispose clears it again.
 */
using BrowserChooser.Infrastructure;
using BrowserChooser.Services;
using BrowserChooser.Stubs;
using Xunit;

namespace BrowserChooser.Tests;

/// <summary>
/// The Windows services that run off Windows: Chromium profile discovery over a folder standing
/// for %LOCALAPPDATA%, and the update check against a feed on the stand-in server.
/// </summary>
public sealed class ServicesTests : IDisposable
{
    /// <summary>
    /// The info_cache keys are profile folders ("Default", "Profile 2"), and each "name" is the
    /// profile's shown name.
    /// </summary>
    private const string ChromeLocalState =
        """{"profile":{"info_cache":{"Default":{"name":"Personal"},"Profile 2":{"name":"Work"}}}}""";

    private readonly string _dir = Directory.CreateTempSubdirectory("bc-services-").FullName;

    public void Dispose()
    {
        // Environment variables are process-wide, so the feed address is cleared before it can
        // leak into another test.
        Environment.SetEnvironmentVariable("BROWSER_CHOOSER_UPDATE_URL", null);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// An empty file is enough; discovery only needs the executable to exist at
    /// vendor/Application/exe.
    /// </summary>
    private string Install(string vendor, string exe)
    {
        var path = Path.Combine(_dir, vendor, "Application", exe);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    private void WriteLocalState(string vendor, string json)
    {
        var folder = Path.Combine(_dir, vendor, "User Data");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Local State"), json);
    }

    [Fact]
    public void EachProfileOfAnInstalledChromiumBrowserBecomesATarget()
    {
        var chrome = Install(Path.Combine("Google", "Chrome"), "chrome.exe");
        WriteLocalState(Path.Combine("Google", "Chrome"), ChromeLocalState);

        var targets = new BrowserDiscovery(_dir).DiscoverChromiumProfiles();

        // Ids are "chrome:" plus the profile folder. Names join the vendor path "Google Chrome"
        // and the profile name with " - ". Targets follow the info_cache order.
        Assert.Equal(
            new (string, string, string?, string, string)[]
            {
                ("chrome:Default", "Google Chrome - Personal", chrome, "Default", "Personal"),
                ("chrome:Profile 2", "Google Chrome - Work", chrome, "Profile 2", "Work"),
            },
            targets.Select(t => (t.Id, t.DisplayName, t.ExecutablePath, t.Profile!.Directory, t.Profile.Name)));
    }

    /// <summary>
    /// The cases are, in order, truncated JSON, no Local State, and a Local State without an
    /// executable.
    /// </summary>
    [Theory]
    [InlineData(true, """{"profile":{"info_cache":""")] // broken
    [InlineData(true, null)]                              // no Local State
    [InlineData(false, ChromeLocalState)]                 // browser not installed
    public void NoProfilesWithoutAnExecutableAndAReadableLocalState(bool installed, string? localState)
    {
        if (installed) Install("Vivaldi", "vivaldi.exe");
        if (localState is not null) WriteLocalState("Vivaldi", localState);

        Assert.Empty(new BrowserDiscovery(_dir).DiscoverChromiumProfiles());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OnlyANewerVersionInTheFeedIsReported(bool newer)
    {
        var version = newer ? "99.0.0" : AppVersion.GetDisplayVersion();
        // In the $$ raw string, single braces are literal JSON and {{version}} is the
        // interpolation.
        File.WriteAllText(Path.Combine(_dir, "update.json"), $$"""{"version":"{{version}}","url":"https://example.invalid/download"}""");
        using var server = new StubServer(_dir);
        Environment.SetEnvironmentVariable("BROWSER_CHOOSER_UPDATE_URL", new Uri(server.BaseUri, "update.json").AbsoluteUri);

        var update = await new UpdateService(checkForUpdates: false).FetchNewerVersionAsync();

        // A feed version equal to the running one counts as not newer and gives null.
        Assert.Equal(newer ? "99.0.0" : null, update?.Version);
    }

    [Fact]
    public async Task AnUnreachableFeedIsAnError()
    {
        // The server is disposed before the request, so nothing answers at that port. Unlike
        // ExpandShortURL, the update check lets the HttpRequestException escape.
        var server = new StubServer();
        var gone = new Uri(server.BaseUri, "update.json");
        server.Dispose();
        Environment.SetEnvironmentVariable("BROWSER_CHOOSER_UPDATE_URL", gone.AbsoluteUri);

        await Assert.ThrowsAsync<HttpRequestException>(() => new UpdateService(checkForUpdates: false).FetchNewerVersionAsync());
    }
}
