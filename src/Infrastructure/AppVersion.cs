using System.Reflection;

namespace BrowserChooser.Infrastructure;

/// <summary>
/// Reads the app version for display.
///
/// Uses the assembly's AssemblyInformationalVersionAttribute, falling back to
/// the AssemblyVersion's major.minor.build.
/// </summary>
public static class AppVersion
{
    /// <summary>"0.2.0" style string for display.</summary>
    public static string GetDisplayVersion()
    {
        var asm = Assembly.GetExecutingAssembly();

        // Informational version (preferred).
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // The version can carry a "+<build-metadata>" suffix; strip it.
            var plus = informational.IndexOf('+');
            // Only a plus after the first character is stripped; for "0.2.0+abc", plus is 5 and
            // the result is "0.2.0".
            if (plus > 0) informational = informational.Substring(0, plus);
            return informational;
        }

        // Fallback: AssemblyVersion → "major.minor.build".
        var v = asm.GetName().Version;
        if (v is null) return "Unknown";
        // Build is -1 when the version has only two parts; clamping turns 1.2 into "1.2.0".
        var build = v.Build < 0 ? 0 : v.Build;
        return $"{v.Major}.{v.Minor}.{build}";
    }
}
