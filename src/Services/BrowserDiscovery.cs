using System.Text.Json;
using System.Text.Json.Serialization;
using BrowserChooser.Models;
using Microsoft.Win32;

namespace BrowserChooser.Services;

/// <summary>
/// A browser that Windows lists as installed: its StartMenuInternet key name, the name it shows,
/// and the executable that opens links.
/// </summary>
public sealed record InstalledBrowser(string RegistryKey, string DisplayName, string ExecutablePath);

/// <summary>
/// Finds the browsers to offer: those registered with Windows, and the profiles of the Chromium
/// browsers, which the registry does not list.
/// </summary>
public class BrowserDiscovery
{
    private const string ClientsPath = @"SOFTWARE\Clients\StartMenuInternet";

    // Name, Id prefix, and the vendor folder that holds Application\<exe> and, under
    // %LOCALAPPDATA%, User Data.
    private static readonly (string Name, string Id, string[] Folder, string Exe)[] ChromiumBrowsers =
    {
        ("Google Chrome", "chrome", new[] { "Google", "Chrome" }, "chrome.exe"),
        ("Microsoft Edge", "msedge", new[] { "Microsoft", "Edge" }, "msedge.exe"),
        ("Brave", "brave", new[] { "BraveSoftware", "Brave-Browser" }, "brave.exe"),
        ("Vivaldi", "vivaldi", new[] { "Vivaldi" }, "vivaldi.exe"),
    };

    private readonly string _localAppData;

    /// <summary>
    /// <paramref name="localAppData"/> stands for %LOCALAPPDATA%, so that tests can lay out a
    /// browser installation in a temporary folder.
    /// </summary>
    public BrowserDiscovery(string? localAppData = null)
    {
        _localAppData = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <summary>
    /// Lists the browsers registered under StartMenuInternet in HKLM, its 32-bit view and HKCU,
    /// one per key name (the first found wins), leaving out those whose executable is missing and
    /// this program itself, which registers there too.
    /// </summary>
    public List<InstalledBrowser> Discover()
    {
        var found = new Dictionary<string, InstalledBrowser>(StringComparer.OrdinalIgnoreCase);
        var roots = new[]
        {
            (Registry.LocalMachine, ClientsPath),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet"),
            (Registry.CurrentUser, ClientsPath),
        };
        foreach (var (hive, path) in roots)
        {
            using var clients = hive.OpenSubKey(path);
            if (clients is null) continue;
            foreach (var name in clients.GetSubKeyNames())
            {
                if (found.ContainsKey(name)) continue;
                using var key = clients.OpenSubKey(name);
                using var command = key?.OpenSubKey(@"shell\open\command");
                if (command?.GetValue(null) is not string commandLine) continue;

                var exe = ExecutableOf(commandLine);
                if (!File.Exists(exe) || string.Equals(exe, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) continue;
                found[name] = new InstalledBrowser(name, key!.GetValue(null) as string ?? name, exe);
            }
        }
        return found.Values.ToList();
    }

    /// <summary>
    /// Lists one target per profile of each installed Chromium browser, read from the
    /// profile.info_cache of its Local State file; a browser whose Local State is missing or
    /// unreadable gives none.
    /// </summary>
    public List<BrowserTarget> DiscoverChromiumProfiles()
    {
        var targets = new List<BrowserTarget>();
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            _localAppData,
        };
        foreach (var browser in ChromiumBrowsers)
        {
            var exe = roots
                .Select(root => Path.Combine([root, .. browser.Folder, "Application", browser.Exe]))
                .FirstOrDefault(File.Exists);
            if (exe is null) continue;

            LocalState? state;
            try
            {
                var localState = Path.Combine([_localAppData, .. browser.Folder, "User Data", "Local State"]);
                state = JsonSerializer.Deserialize<LocalState>(File.ReadAllText(localState));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                continue;
            }

            foreach (var (folder, info) in state?.Profile?.InfoCache ?? new())
            {
                var name = info?.Name ?? folder;
                targets.Add(new BrowserTarget
                {
                    Id = $"{browser.Id}:{folder}",
                    DisplayName = $"{browser.Name} - {name}",
                    ExecutablePath = exe,
                    Profile = new BrowserProfile(folder, name),
                });
            }
        }
        return targets;
    }

    /// <summary>
    /// A quoted path ends at its closing quote; an unquoted one may hold spaces (Program Files),
    /// so it ends after ".exe".
    /// </summary>
    private static string ExecutableOf(string commandLine)
    {
        if (commandLine.StartsWith('"')) return commandLine.Split('"')[1];
        var end = commandLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return end < 0 ? commandLine.Trim() : commandLine[..(end + 4)];
    }

    // The part of Chromium's Local State read here; its wire names are Chromium's own.
    private sealed class LocalState
    {
        [JsonPropertyName("profile")]
        public ProfileSection? Profile { get; set; }
    }

    private sealed class ProfileSection
    {
        // Profile folder (e.g. "Profile 1") → what the browser shows for it.
        [JsonPropertyName("info_cache")]
        public Dictionary<string, ProfileInfo?>? InfoCache { get; set; }
    }

    private sealed class ProfileInfo
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }
}
