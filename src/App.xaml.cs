/*
 * Keeps one running copy of the app by holding a global mutex; a later launch forwards its first
 * command-line argument over a named pipe and exits. The first copy puts the update loop, prompt
 * controller and URL router on AppEnvironment.Shared. It then starts a background pipe listener
 * that hands each received URL to the router, discovers browsers when none are stored, and adds a
 * tray icon whose menu opens Settings, reruns discovery, checks for updates or quits. Shutdown is
 * explicit, so the process stays in the tray after windows close; OnExit stops the listener,
 * flushes pending store writes and releases the mutex.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using BrowserChooser.Infrastructure;
using BrowserChooser.Models;
using BrowserChooser.Services;
using BrowserChooser.Views;
using FormsContextMenu = System.Windows.Forms.ContextMenuStrip;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using FormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using FormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace BrowserChooser;

public partial class App : WpfApplication
{
    /// <summary>
    /// Owned by the primary instance for its whole life; set back to null in a secondary instance
    /// so OnExit never releases a mutex this thread does not own.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private FormsNotifyIcon? _trayIcon;
    private SettingsWindow? _settingsWindow;
    private PromptWindowController? _promptController;
    private CancellationTokenSource? _pipeCts;
    private UpdateService? _updateService;

    /// <summary>
    /// The pipe server and client must use this exact name, or forwarded URLs never reach the
    /// running instance.
    /// </summary>
    private const string PipeName = "BrowserChooser_URL_Pipe_com.dalvaria.browserchooser";

    /// <summary>
    /// Called with -1, which lets any process bring a window to the foreground, so the running
    /// instance can raise its window after this launch hands off the URL.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing Settings or prompt windows does not end the process; only explicit Shutdown
        // calls do, such as Quit on the tray menu or the secondary-instance exit.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        // Single-instance enforcement. A second invocation routes its URL into
        // the already-running process over the named pipe, then exits silently.
        try
        {
            // When createdNew is false another process already holds the name, and this thread
            // gains no ownership.
            _singleInstanceMutex = new Mutex(true, @"Global\BrowserChooser_SingleInstance_com.dalvaria.browserchooser", out var createdNew);
            if (!createdNew)
            {
                var incomingArg = NormalizeIncomingArgument(Environment.GetCommandLineArgs());
                if (incomingArg is not null)
                {
                    SendURLToExistingInstance(incomingArg);
                }
                // Disposed without ReleaseMutex, because releasing a mutex this thread never
                // acquired throws.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                Shutdown();
                return;
            }
        }
        catch (AbandonedMutexException)
        {
            // Previous instance crashed while holding the mutex; we now own it.
            _singleInstanceMutex = new Mutex(true, @"Global\BrowserChooser_SingleInstance_com.dalvaria.browserchooser", out _);
        }

        // Null here means a manual launch with no argument, which opens Settings below.
        var incomingForLaunch = NormalizeIncomingArgument(Environment.GetCommandLineArgs());

        var env = AppEnvironment.Shared;
        // Seeded from the stored CheckForUpdates setting; SetAutoUpdateChecksEnabled changes it
        // later.
        _updateService = new UpdateService(env.Store.State.Settings.CheckForUpdates);
        _updateService.StartLoop();
        _promptController = new PromptWindowController();
        var router = new URLRouter(env.Store, _promptController);
        env.Router = router;
        env.PromptController = _promptController;

        // One-time cleanup of the HKCU registration created by earlier builds.
        DefaultBrowserManager.CleanupStaleHkcuRegistration();

        StartPipeServer(router);

        if (env.Store.State.Browsers.Count == 0)
        {
            DiscoverBrowsers(env.Store);
        }

        NativeMessagingInstaller.InstallAll();

        SetupTrayIcon(env.Store, router);

        // Show Settings when: no browsers discovered (first launch) OR no URL args (manual launch).
        if (env.Store.State.Browsers.Count == 0)
        {
            // Runs only when the earlier discovery left the list empty; it tries discovery once
            // more and then opens Settings.
            DiscoverBrowsers(env.Store);
            ShowSettings();
        }
        else if (incomingForLaunch == null)
        {
            ShowSettings();
        }

        // Arguments that are not absolute URIs are dropped here; a bare "example.com" has no
        // scheme and is ignored.
        if (incomingForLaunch is not null && Uri.TryCreate(incomingForLaunch, UriKind.Absolute, out var incomingUrl))
        {
            // Queued on the dispatcher, so routing runs after OnStartup returns and the tray icon
            // exists.
            Dispatcher.InvokeAsync(() => router.HandleIncomingURL(incomingUrl, IncomingURLSource.CommandLineArgs));
        }
    }

    private static string? NormalizeIncomingArgument(string[] args)
    {
        if (args.Length < 2) return null;

        var raw = args[1].Trim();
        if (string.IsNullOrEmpty(raw)) return null;

        // Some launchers pass a local file path instead of a URL.
        // Normalize it to a file:// URL so downstream URL parsing stays consistent.
        if (File.Exists(raw))
        {
            return new Uri(Path.GetFullPath(raw)).AbsoluteUri;
        }

        return raw;
    }

    private void StartPipeServer(URLRouter router)
    {
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;

        // With at most one server instance, each pass serves a single client, reads its message to
        // the end, then builds a fresh server for the next connection.
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous
                    );

                    await server.WaitForConnectionAsync(token);

                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // Completes only when the client closes its end, which
                    // SendURLToExistingInstance does by disposing its stream after writing.
                    var rawUrl = await reader.ReadToEndAsync(token);

                    if (!string.IsNullOrEmpty(rawUrl) && Uri.TryCreate(rawUrl, UriKind.Absolute, out var url))
                    {
                        // Runs on a thread-pool thread, unlike the startup path, which goes
                        // through the dispatcher; text that is not an absolute URI is dropped.
                        router.HandleIncomingURL(url, IncomingURLSource.CommandLineArgs);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Raised when OnExit cancels the token during a wait or read, which ends the
                    // listener loop.
                    break;
                }
                catch (Exception)
                {
                    // Suppress the error and wait before retrying.
                    // The one-second pause keeps a persistent pipe error from spinning the loop.
                    await Task.Delay(1000, token);
                }
            }
        }, token);
    }

    private void SendURLToExistingInstance(string url)
    {
        try
        {
            AllowSetForegroundWindow(-1);

            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to two seconds for the server; on timeout or any other error the URL is
            // dropped and this instance still exits.
            client.Connect(2000);
            using var writer = new StreamWriter(client, Encoding.UTF8);
            writer.Write(url);
            writer.Flush();
        }
        catch (Exception)
        {
            // Silent failure for secondary instance execution
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Cancelling first ends the pending WaitForConnectionAsync before the token source is
        // disposed.
        _pipeCts?.Cancel();
        _pipeCts?.Dispose();
        _updateService?.Dispose();
        // A failed flush is swallowed so the tray icon and mutex cleanup below still run.
        try { AppEnvironment.Shared.Store.FlushPendingWrite(); } catch { }

        if (_trayIcon is { } trayIcon)
        {
            // Hiding before disposal clears the icon from the notification area at once.
            trayIcon.Visible = false;
            trayIcon.Dispose();
            _trayIcon = null;
        }

        if (_singleInstanceMutex is not null)
        {
            // Must run on the thread that created the mutex in OnStartup, because a mutex belongs
            // to the thread that owns it.
            _singleInstanceMutex.ReleaseMutex();
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        base.OnExit(e);
    }

    private void SetupTrayIcon(AppStore store, URLRouter router)
    {
        // The generic system icon stays in use if app.ico is missing or fails to load.
        _trayIcon = new FormsNotifyIcon
        {
            Text = "Browser Chooser",
            Visible = true,
            Icon = System.Drawing.SystemIcons.Application
        };

        try
        {
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "app.ico");
            if (File.Exists(iconPath))
            {
                _trayIcon.Icon = new System.Drawing.Icon(iconPath);
            }
        }
        catch { }

        var menu = new FormsContextMenu();
        menu.Items.Add("Open Settings", null, (_, _) => ShowSettings());
        menu.Items.Add("Discover Installed Browsers", null, (_, _) => DiscoverBrowsers(store));
        menu.Items.Add("Check for Updates", null, (_, _) => CheckForUpdatesManually());
        menu.Items.Add(new FormsToolStripSeparator());
        var setDefaultItem = new FormsToolStripMenuItem("Set as Default Browser");
        setDefaultItem.Click += (_, _) =>
        {
            try
            {
                DefaultBrowserManager.OpenDefaultAppSettings();
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(ex.Message, "Browser Chooser", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        };
        menu.Items.Add(setDefaultItem);
        menu.Items.Add(new FormsToolStripSeparator());
        menu.Items.Add("Quit Browser Chooser", null, (_, _) => Shutdown());

        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => ShowSettings();
    }

    private void ShowSettings()
    {
        // A closed WPF window cannot be shown again, and IsLoaded turns false after closing, so a
        // new window is built.
        if (_settingsWindow is null || !_settingsWindow.IsLoaded)
        {
            _settingsWindow = new SettingsWindow(AppEnvironment.Shared.Store);
        }

        _settingsWindow.Show();
        _settingsWindow.Activate();

        // Activate does not restore a minimized window, so the state is reset here.
        if (_settingsWindow.WindowState == System.Windows.WindowState.Minimized)
        {
            _settingsWindow.WindowState = System.Windows.WindowState.Normal;
        }
    }

    public void CheckForUpdatesManually()
    {
        _updateService?.CheckForUpdatesAtUserRequest();
    }

    public void SetAutoUpdateChecksEnabled(bool enabled)
    {
        _updateService?.UpdateAutoCheckSetting(enabled);
    }

    /// <summary>
    /// Merges newly found browsers into the store without duplicating known ones: registry browsers
    /// match on registry key ignoring case, while Chromium profiles match on Id exactly.
    /// </summary>
    private static void DiscoverBrowsers(AppStore store)
    {
        var discovery = new BrowserDiscovery();
        var discovered = discovery.Discover();
        var chromiumProfiles = discovery.DiscoverChromiumProfiles();

        store.Update(state =>
        {
            var existingIds = state.Browsers.Select(b => b.Id).ToHashSet();
            var existingRegKeys = state.Browsers
                .Where(b => b.RegistryKey != null)
                .Select(b => b.RegistryKey!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // New entries go after the current maximum: with SortIndex values 0, 1 and 4,
            // additions get 5, 6 and so on; an empty list starts at 0.
            var maxIndex = state.Browsers.Count > 0 ? state.Browsers.Max(b => b.SortIndex) : -1;
            var nextIndex = maxIndex + 1;

            foreach (var found in discovered)
            {
                if (existingRegKeys.Contains(found.RegistryKey))
                    continue;

                // The registry key also serves as the Id, so later runs match the entry by either
                // field.
                state.Browsers.Add(new BrowserTarget
                {
                    Id = found.RegistryKey,
                    DisplayName = found.DisplayName,
                    RegistryKey = found.RegistryKey,
                    ExecutablePath = found.ExecutablePath,
                    IsHidden = false,
                    SortIndex = nextIndex++
                });
            }

            foreach (var profile in chromiumProfiles)
            {
                if (existingIds.Contains(profile.Id))
                    continue;

                // The discovered profile object is changed in place and added to the list as it
                // is.
                profile.SortIndex = nextIndex++;
                state.Browsers.Add(profile);
            }
        });
    }
}
