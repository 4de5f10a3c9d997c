using Microsoft.Win32;

namespace BrowserChooser.Services;

/// <summary>
/// Starts this executable when the user signs in, through a value under the current user's Run
/// key, which needs no administrator rights.
/// </summary>
public class LaunchAtLoginController
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BrowserChooser";

    /// <summary>
    /// Sets the Run value to this executable, or removes it.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            // Quoted, since the install path may hold spaces.
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
