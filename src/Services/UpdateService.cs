using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Windows;
using BrowserChooser.Infrastructure;

namespace BrowserChooser.Services;

/// <summary>
/// The update feed's document: the latest version and the page that offers its download.
/// </summary>
public sealed class UpdateFeed
{
    /// <summary>The latest version, such as "1.2.3".</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>The download page of that version.</summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}

/// <summary>
/// Checks the update feed: daily while automatic checks are on, speaking only of a newer version,
/// and whenever the user asks, always answering.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>The feed; BROWSER_CHOOSER_UPDATE_URL replaces it, so that tests can serve one.</summary>
    public const string FeedUrl = "https://dalvaria.com/browserchooser/update.json";

    private const string Title = "Browser Chooser";

    // The first check waits a little so that it does not slow down start-up.
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
    private static readonly HttpClient Http = new();

    private readonly CancellationTokenSource _cts = new();
    private volatile bool _autoCheck;

    /// <summary><paramref name="checkForUpdates"/> is the saved automatic-check setting.</summary>
    public UpdateService(bool checkForUpdates)
    {
        _autoCheck = checkForUpdates;
    }

    /// <summary>
    /// Starts the background loop. It keeps running while automatic checks are off and only skips
    /// the checks, so that turning them on again needs no restart.
    /// </summary>
    public void StartLoop()
    {
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(FirstCheckDelay, token);
                while (true)
                {
                    if (_autoCheck)
                    {
                        try
                        {
                            if (await FetchNewerVersionAsync(token) is { } update) OfferDownload(update);
                        }
                        // A timed-out request is cancelled too, but only Dispose ends the loop.
                        catch (Exception) when (!token.IsCancellationRequested)
                        {
                            // An automatic check stays silent when it fails; the next day retries.
                        }
                    }
                    await Task.Delay(CheckInterval, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>Checks now and always answers: the newer version, "up to date", or the error.</summary>
    public void CheckForUpdatesAtUserRequest()
    {
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                if (await FetchNewerVersionAsync(token) is { } update)
                    OfferDownload(update);
                else
                    Show($"Browser Chooser {AppVersion.GetDisplayVersion()} is up to date.", MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Show($"Could not check for updates: {ex.Message}", MessageBoxImage.Error);
            }
        });
    }

    /// <summary>Turns the automatic checks on or off, as the setting changes.</summary>
    public void UpdateAutoCheckSetting(bool enabled)
    {
        _autoCheck = enabled;
    }

    /// <summary>
    /// Fetches the feed and returns it if its version is newer than this program's, else null;
    /// an unreachable or malformed feed throws.
    /// </summary>
    public async Task<UpdateFeed?> FetchNewerVersionAsync(CancellationToken cancellationToken = default)
    {
        var url = Environment.GetEnvironmentVariable("BROWSER_CHOOSER_UPDATE_URL") ?? FeedUrl;
        var feed = await Http.GetFromJsonAsync<UpdateFeed>(url, cancellationToken)
            ?? throw new InvalidDataException("The update feed is empty.");
        return Version.Parse(feed.Version) > Version.Parse(AppVersion.GetDisplayVersion()) ? feed : null;
    }

    /// <summary>Stops the loop.</summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    private static void OfferDownload(UpdateFeed update)
    {
        var message = $"Browser Chooser {update.Version} is available (you have {AppVersion.GetDisplayVersion()}).\n\nOpen its download page?";
        // Without an application (as in tests) there is no one to ask.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (MessageBox.Show(message, Title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(update.Url) { UseShellExecute = true });
        });
    }

    private static void Show(string message, MessageBoxImage image)
    {
        Application.Current?.Dispatcher.Invoke(() => MessageBox.Show(message, Title, MessageBoxButton.OK, image));
    }
}
