/*
 * Routes each incoming link to a browser. API links are first unwrapped to their target; the link
 * is then optionally expanded and stripped of tracking parameters. RulesEngine then decides, and
 * the result either launches a browser or passes candidates to a prompt controller. Every step
 * reads settings and the browser list from the shared AppStore state. Through Update it writes
 * back the browsers discovered on first use and a record of the last link opened. Discovery runs
 * first in each entry point, so decisions and fallbacks see a filled list. The two controllers at
 * the end either ignore prompts or record them so a test can choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrowserChooser.Models;

namespace BrowserChooser.Services;

public class URLRouter
{
    /// <summary>
    /// Source of settings and browsers for every step, and the target of Update for discovered
    /// browsers and the last-open record.
    /// </summary>
    private readonly AppStore _store;
    private readonly RulesEngine _engine = new();
    /// <summary>
    /// Never null after construction. When no controller is passed, prompt decisions reach the
    /// no-op controller and open nothing.
    /// </summary>
    private readonly IPromptController _promptController;

    public URLRouter(AppStore store, IPromptController? promptController = null)
    {
        _store = store;
        _promptController = promptController ?? new NoOpPromptController();
    }

    /// <summary>
    /// The task is discarded, so the caller gets no signal when routing finishes or fails.
    /// </summary>
    public void HandleIncomingURL(Uri url, IncomingURLSource source)
    {
        // Fire-and-forget on background thread to avoid STA deadlock.
        Task.Run(async () => await HandleIncomingURLAsync(url, source));
    }

    /// <summary>
    /// Synchronously decide and perform.
    /// </summary>
    public void SimulateSync(Uri url, IncomingURLSource source)
    {
        EnsureBrowsersDiscoveredIfNeeded();

        var finalUrl = url;
        if (_store.State.Settings.StripTrackingParameters)
            finalUrl = URLProcessing.StripTrackingParameters(finalUrl);

        // Short-link detection runs on the URL after stripping, using the custom hosts rebuilt
        // from current settings.
        var customShortHosts = GetCustomShortURLHosts();
        var isShort = URLProcessing.IsShortURL(finalUrl, customShortHosts);
        var context = new IncomingContext(finalUrl, null, new HashSet<ModifierKey>(), null, isShort, new HashSet<string>());
        var decision = _engine.Decide(_store.State, context);
        Perform(decision, finalUrl, source, null);
    }

    public async Task HandleIncomingURLAsync(Uri url, IncomingURLSource source)
    {
        EnsureBrowsersDiscoveredIfNeeded();

        // Plain web links come back with a null method and unchanged. Only the custom scheme
        // yields a method and an inner target.
        var (apiMethod, urlToRoute) = ParseAPIMethodIfNeeded(url);

        // Check for API method override that bypasses rules
        var customShortHosts = GetCustomShortURLHosts();
        // Only four exact method names produce an override; any other method, including "open",
        // goes through the rules engine below.
        var overrideDecision = ApiOverrideDecision(apiMethod);
        if (overrideDecision != null)
        {
            // Still strip tracking for the API-supplied URL
            var apiUrl = urlToRoute;
            if (_store.State.Settings.ExpandShortURLsMode != ExpandShortURLsMode.Never)
                apiUrl = await URLProcessing.ExpandShortURL(apiUrl, 5, customShortHosts);
            if (_store.State.Settings.StripTrackingParameters)
                apiUrl = URLProcessing.StripTrackingParameters(apiUrl);
            Perform(overrideDecision, apiUrl, source, apiMethod);
            return;
        }

        var finalUrl = urlToRoute;
        // Expanded first, so that the tracking parameters of the link it leads to are
        // stripped too.
        if (_store.State.Settings.ExpandShortURLsMode != ExpandShortURLsMode.Never)
            finalUrl = await URLProcessing.ExpandShortURL(finalUrl, 5, customShortHosts);

        if (_store.State.Settings.StripTrackingParameters)
            finalUrl = URLProcessing.StripTrackingParameters(finalUrl);

        // Keys are sampled after any awaited expansion, so they reflect what is held when the
        // decision is made, not when the link arrived.
        var modifiers = GetCurrentModifierKeys();
        // Evaluated on the URL after expansion and stripping, so it describes the link actually
        // routed.
        var isShort = URLProcessing.IsShortURL(finalUrl, customShortHosts);
        // This set holds process names such as "chrome"; targets are matched to them by the
        // file name of their executable.
        var runningProcessNames = GetRunningBrowserProcessNames();

        var context = new IncomingContext(finalUrl, null, modifiers, apiMethod, isShort, runningProcessNames);

        var decision = _engine.Decide(_store.State, context);
        Perform(decision, finalUrl, source, apiMethod);
    }

    /// <summary>
    /// Builds the visible browsers ordered by SortIndex, then the running subset in that same
    /// order. Example: A(sort 2), B(0) and C(1) running gives BestAll → B and BestRunning → C. With
    /// nothing visible, both best cases fall to a prompt with an empty list. A decision type not
    /// listed in the switch does nothing.
    /// </summary>
    private void Perform(DecisionResult decision, Uri url, IncomingURLSource source, string? apiMethod)
    {
        var browsers = _store.State.Browsers.Where(b => !b.IsHidden).OrderBy(b => b.SortIndex).ToList();
        var runningProcessNames = GetRunningBrowserProcessNames();
        var running = browsers.Where(b => RulesEngine.IsRunning(b, runningProcessNames)).ToList();

        switch (decision.Type)
        {
            case DecisionType.Open:
                // The target id is looked up among all browsers, so a hidden browser named by a
                // rule still opens.
                Open(url, decision.TargetID!, source, apiMethod);
                break;

            case DecisionType.BestAll:
                if (browsers.Count > 0)
                    Open(url, browsers[0].Id, source, apiMethod);
                else
                    ShowPrompt(url, browsers, source, apiMethod);
                break;

            case DecisionType.BestRunning:
                if (running.Count > 0)
                    Open(url, running[0].Id, source, apiMethod);
                else if (browsers.Count > 0)
                    Open(url, browsers[0].Id, source, apiMethod);
                else
                    ShowPrompt(url, browsers, source, apiMethod);
                break;

            case DecisionType.PromptAll:
                ShowPrompt(url, browsers, source, apiMethod);
                break;

            case DecisionType.PromptRunning:
                ShowPrompt(url, running, source, apiMethod);
                break;

            case DecisionType.PromptCustom:
                // Candidates keep SortIndex order, not the order of the ids. Ids that are hidden
                // or unknown are dropped.
                var ids = decision.CustomTargetIDs ?? new List<string>();
                var custom = browsers.Where(b => ids.Contains(b.Id)).ToList();
                ShowPrompt(url, custom, source, apiMethod);
                break;
        }
    }

    /// <summary>
    /// A null PromptBrowserCount shows every candidate, and a count of zero or below still takes
    /// one. Example: five candidates with a count of 3 show the first three by SortIndex. The
    /// selection callback reuses this link, source and method.
    /// </summary>
    private void ShowPrompt(Uri url, List<BrowserTarget> candidates, IncomingURLSource source, string? apiMethod)
    {
        var settings = _store.State.Settings;
        var count = settings.PromptBrowserCount ?? candidates.Count;
        var prioritized = candidates.Take(Math.Max(1, count)).ToList();
        _promptController.Present(url, prioritized, "Choose Browser", settings.PromptStyle, settings.ShowBrowserNames, settings.ShowURL, settings.PromptIconSize, settings.PromptStyleSettings,
            browser =>
            {
                OpenBrowser(url, browser, source, apiMethod);
            });
    }

    /// <summary>
    /// An id matching no browser ends silently, with no launch and no record.
    /// </summary>
    private void Open(Uri url, string targetID, IncomingURLSource source, string? apiMethod)
    {
        var browser = _store.State.Browsers.FirstOrDefault(b => b.Id == targetID);
        if (browser == null) return;
        OpenBrowser(url, browser, source, apiMethod);
    }

    /// <summary>
    /// The record names the browser actually launched, which may be a fallback. In test mode it
    /// names the requested one.
    /// </summary>
    private void OpenBrowser(Uri url, BrowserTarget browser, IncomingURLSource source, string? apiMethod)
    {
        // In test mode, skip launching a process and only record the open.
        if (Environment.GetEnvironmentVariable("BROWSER_CHOOSER_TEST_MODE") == "1")
        {
            _store.Update(state =>
            {
                state.LastOpen = new LastOpenRecord(url.AbsoluteUri, browser.DisplayName, browser.Id, source, DateTime.UtcNow);
            });
            return;
        }

        var opened = LaunchBrowser(url, browser, apiMethod);
        _store.Update(state =>
        {
            state.LastOpen = new LastOpenRecord(url.AbsoluteUri, opened.DisplayName, opened.Id, source, DateTime.UtcNow);
        });
    }

    /// <summary>
    /// Returns the browser used for the launch, so the caller can record it. When no executable
    /// exists anywhere, the link goes to the system's default handler and the requested browser is
    /// returned.
    /// </summary>
    private BrowserTarget LaunchBrowser(Uri url, BrowserTarget browser, string? apiMethod)
    {
        var exe = browser.ExecutablePath;
        if (exe == null || !File.Exists(exe))
        {
            // Fallback to first visible installed browser
            var fallback = _store.State.Browsers
                .Where(b => !b.IsHidden && b.ExecutablePath != null && File.Exists(b.ExecutablePath))
                .OrderBy(b => b.SortIndex)
                .FirstOrDefault();
            if (fallback != null)
            {
                exe = fallback.ExecutablePath!;
                browser = fallback;
            }
            else
            {
                // Last resort: ask Windows to open with default handler
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
                catch { }
                return browser;
            }
        }

        // Handle profile argument
        var args = new List<string>();
        if (browser.Profile != null)
        {
            args.Add($"--profile-directory=\"{browser.Profile.Directory}\"");
        }

        // Handle API method modifiers
        var apiLower = apiMethod?.ToLowerInvariant();
        // Matching is case-insensitive and by substring, so a method such as "open.private" or
        // "Incognito" adds the private flag.
        if (apiLower != null && (apiLower.Contains("incognito") || apiLower.Contains("private")))
        {
            // Chromium-based browsers use --incognito; Firefox uses -private-window
            if (exe.ToLowerInvariant().Contains("firefox"))
                args.Add("-private-window");
            else
                args.Add("--incognito");
        }

        // The link goes last, after the profile and private-window flags.
        args.Add(url.AbsoluteUri);

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = exe,
            Arguments = string.Join(" ", args),
            UseShellExecute = false
        };

        // If the direct start throws, the link is handed to the system's default handler. The
        // returned browser still names the intended one.
        try
        {
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch { }
        }
        return browser;
    }

    private (string? apiMethod, Uri url) ParseAPIMethodIfNeeded(Uri url)
    {
        if (url.Scheme != "x-browser-chooser")
            return (null, url);

        var apiMethod = url.Host ?? "open";

        // Parse the actual target URL from query parameter `url` (standard)
        // or fall back to path-embedded form for compatibility.
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        var urlParam = query["url"];
        // Query parsing has already unescaped the url value once, so the target's own escapes are
        // kept; only http or https targets are accepted.
        if (urlParam != null && Uri.TryCreate(urlParam, UriKind.Absolute, out var queryUrl) && IsWebUrl(queryUrl))
        {
            return (apiMethod, queryUrl);
        }

        var uriString = url.AbsoluteUri;
        var prefix = $"x-browser-chooser://{apiMethod}/";
        // The prefix is built from the parsed method and compared ignoring case, and the whole
        // remainder is unescaped once before parsing.
        if (uriString.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            var rest = Uri.UnescapeDataString(uriString[prefix.Length..]);
            if (Uri.TryCreate(rest, UriKind.Absolute, out var parsedUrl) && IsWebUrl(parsedUrl))
                return (apiMethod, parsedUrl);

            if (Uri.TryCreate("https://" + rest, UriKind.Absolute, out var httpsUrl) && IsWebUrl(httpsUrl))
                return (apiMethod, httpsUrl);
        }

        return (apiMethod, url);
    }

    private static bool IsWebUrl(Uri candidate)
    {
        return candidate.Scheme == Uri.UriSchemeHttp || candidate.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Names must match exactly, including case. A null or unknown method returns null, leaving the
    /// choice to the rules engine.
    /// </summary>
    private static DecisionResult? ApiOverrideDecision(string? apiMethod)
    {
        return apiMethod switch
        {
            "prompt.all" => DecisionResult.PromptAll,
            "prompt.running" => DecisionResult.PromptRunning,
            "best.all" => DecisionResult.BestAll,
            "best.running" => DecisionResult.BestRunning,
            "open" => null, // just a URL without specific override
            _ => null
        };
    }

    /// <summary>
    /// Rebuilt on each call from current settings. Example: [" Bit.LY ", ""] gives {"bit.ly"}.
    /// </summary>
    private HashSet<string> GetCustomShortURLHosts()
    {
        return _store.State.Settings.CustomShortURLHosts
            .Select(h => h.Trim().ToLowerInvariant())
            .Where(h => !string.IsNullOrEmpty(h))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Runs discovery only while the list is empty, doing the scan outside Update. Inside Update,
    /// registry keys and ids already present are skipped. Discovered browsers use their registry
    /// key as id. Sort indexes continue after the current maximum: on an empty list, two discovered
    /// browsers and three profiles get 0–1 and then 2–4.
    /// </summary>
    private void EnsureBrowsersDiscoveredIfNeeded()
    {
        if (_store.State.Browsers.Count > 0) return;
        var discovery = new BrowserDiscovery();
        var discovered = discovery.Discover();
        var profiles = discovery.DiscoverChromiumProfiles();

        _store.Update(state =>
        {
            var existingIds = state.Browsers.Select(b => b.Id).ToHashSet();
            var existingRegistryKeys = state.Browsers
                .Where(b => b.RegistryKey != null)
                .Select(b => b.RegistryKey!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var nextSort = state.Browsers.Count > 0 ? state.Browsers.Max(b => b.SortIndex) + 1 : 0;

            foreach (var d in discovered)
            {
                if (existingRegistryKeys.Contains(d.RegistryKey)) continue;
                state.Browsers.Add(new BrowserTarget
                {
                    Id = d.RegistryKey,
                    DisplayName = d.DisplayName,
                    RegistryKey = d.RegistryKey,
                    ExecutablePath = d.ExecutablePath,
                    IsHidden = false,
                    SortIndex = nextSort++
                });
            }

            foreach (var p in profiles)
            {
                if (existingIds.Contains(p.Id)) continue;
                p.SortIndex = nextSort++;
                state.Browsers.Add(p);
            }
        });
    }

    // Use GetAsyncKeyState via P/Invoke to check modifier keys at decision time.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// Windows virtual-key codes for Shift, Ctrl, Alt and the left and right Windows keys.
    /// </summary>
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;

    /// <summary>
    /// The 0x8000 bit of GetAsyncKeyState is set while a key is down. Either Windows key counts as
    /// Command.
    /// </summary>
    private static HashSet<ModifierKey> GetCurrentModifierKeys()
    {
        var set = new HashSet<ModifierKey>();
        if ((GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0) set.Add(ModifierKey.Shift);
        if ((GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0) set.Add(ModifierKey.Control);
        if ((GetAsyncKeyState(VK_MENU) & 0x8000) != 0) set.Add(ModifierKey.Alt);
        if ((GetAsyncKeyState(VK_LWIN) & 0x8000) != 0 || (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0)
            set.Add(ModifierKey.Command);
        return set;
    }

    /// <summary>
    /// Process names come without the .exe extension and are matched case-insensitively against a
    /// fixed list. A process that can't be read is skipped, and a failed enumeration returns
    /// whatever was gathered, possibly an empty set.
    /// </summary>
    private static HashSet<string> GetRunningBrowserProcessNames()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var browserNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "chrome", "msedge", "firefox", "brave", "vivaldi", "opera", "iexplore"
            };
            var processes = System.Diagnostics.Process.GetProcesses();
            foreach (var p in processes)
            {
                try
                {
                    if (browserNames.Contains(p.ProcessName))
                        set.Add(p.ProcessName);
                }
                catch { }
            }
        }
        catch { }
        return set;
    }
}

/// <summary>
/// Ignores every prompt, so the selection callback never runs. Candidates is a new empty list on
/// each read.
/// </summary>
public class NoOpPromptController : IPromptController
{
    public bool IsPresented => false;
    public List<BrowserTarget> Candidates => new();
    public void Present(Uri url, List<BrowserTarget> candidates, string title, PromptStyle style, bool showBrowserNames, bool showURL, int iconSize, PromptStyleSettings? styleSettings, Action<BrowserTarget> onSelect) { }
    public void Choose(BrowserTarget browser) { }
    public void Dismiss() { }
}

/// <summary>
/// Records the last prompt so a test can inspect it and pick a browser. Choose runs the stored
/// callback and then clears the prompt, while Dismiss clears it without running the callback. A
/// second Present replaces the first prompt's callback.
/// </summary>
public class TestPromptController : IPromptController
{
    public bool IsPresented { get; private set; }
    public Uri? CurrentUrl { get; private set; }
    public List<BrowserTarget> Candidates { get; private set; } = new();
    private Action<BrowserTarget>? _onSelect;

    public void Present(Uri url, List<BrowserTarget> candidates, string title, PromptStyle style, bool showBrowserNames, bool showURL, int iconSize, PromptStyleSettings? styleSettings, Action<BrowserTarget> onSelect)
    {
        CurrentUrl = url;
        Candidates = candidates;
        _onSelect = onSelect;
        IsPresented = true;
    }

    public void Choose(BrowserTarget browser)
    {
        // Choosing before any Present, or after Dismiss, runs nothing and only resets.
        _onSelect?.Invoke(browser);
        IsPresented = false;
        Candidates = new();
        _onSelect = null;
    }

    public void Dismiss()
    {
        IsPresented = false;
        Candidates = new();
        _onSelect = null;
    }
}
