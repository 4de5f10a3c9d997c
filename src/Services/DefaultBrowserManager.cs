using System.Diagnostics;
using Microsoft.Win32;

namespace BrowserChooser.Services;

/// <summary>
/// Deals with Windows' choice of default browser, which only the user can change, through the
/// Settings app.
/// </summary>
public static class DefaultBrowserManager
{
    private const string AppName = "BrowserChooser";

    // The names earlier builds registered under HKCU\Software\Classes: the ProgID that http and
    // https links were associated with, and the protocol of the bookmarklet's API calls.
    private static readonly string[] StaleClasses = { "BrowserChooserURL", "x-browser-chooser" };

    /// <summary>
    /// Removes the per-user registration as a browser and as the x-browser-chooser: handler that
    /// earlier builds wrote; it runs at every start, so whatever is already gone is skipped.
    /// </summary>
    public static void CleanupStaleHkcuRegistration()
    {
        var user = Registry.CurrentUser;
        user.DeleteSubKeyTree($@"Software\Clients\StartMenuInternet\{AppName}", throwOnMissingSubKey: false);
        using (var registered = user.OpenSubKey(@"Software\RegisteredApplications", writable: true))
        {
            registered?.DeleteValue(AppName, throwOnMissingValue: false);
        }
        foreach (var name in StaleClasses)
        {
            user.DeleteSubKeyTree($@"Software\Classes\{name}", throwOnMissingSubKey: false);
        }
    }

    /// <summary>
    /// Opens the Default apps page of Windows' Settings; throws if the shell cannot, so that the
    /// caller can show why.
    /// </summary>
    public static void OpenDefaultAppSettings()
    {
        Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
    }
}
