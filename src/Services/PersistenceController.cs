using System.Text.Json;
using BrowserChooser.Models;

namespace BrowserChooser.Services;

/// <summary>
/// Loads and saves the AppState as indented JSON in state.json, so settings, rules, browsers and
/// LastOpen outlive the process. The wire format comes from the Models' own attributes and
/// converters.
/// </summary>
public class PersistenceController
{
    internal const string StateFileName = "state.json";

    /// <summary>
    /// %APPDATA%\BrowserChooser, the folder the controllers use when none is given.
    /// </summary>
    internal static readonly string DefaultFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrowserChooser");

    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    private readonly string _folder;
    private readonly string _stateFilePath;

    /// <summary>
    /// Works in the given folder, %APPDATA%\BrowserChooser when none is given (tests pass a
    /// temporary one).
    /// </summary>
    public PersistenceController(string? folder = null)
    {
        _folder = folder ?? DefaultFolder;
        _stateFilePath = Path.Combine(_folder, StateFileName);
    }

    /// <summary>
    /// Where a state file that doesn't parse is restored from; without one such a file loads as
    /// the defaults.
    /// </summary>
    public BackupController? BackupController { get; set; }

    /// <summary>
    /// Reads state.json: a missing file gives the defaults; one that doesn't parse is moved aside
    /// and the newest backup that parses is loaded instead, else the defaults.
    /// </summary>
    public AppState Load()
    {
        if (!File.Exists(_stateFilePath)) return AppState.Default;
        if (TryRead(_stateFilePath) is { } state) return state;

        // Moved rather than overwritten by the next save, so a hand-edited file is never lost.
        File.Move(_stateFilePath, Path.Combine(_folder, $"state.unreadable-{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.json"));
        foreach (var backup in BackupController?.ListBackups() ?? [])
        {
            if (TryRead(backup) is not { } restored) continue;
            // Copied back so that the next launch loads it too, even if this run saves nothing.
            File.Copy(backup, _stateFilePath);
            return restored;
        }
        return AppState.Default;
    }

    /// <summary>
    /// Writes the state to a temporary file, then puts it in place of state.json, so that a crash
    /// mid-write never leaves half a file.
    /// </summary>
    public void Save(AppState state)
    {
        Directory.CreateDirectory(_folder);
        var tempPath = _stateFilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(state, _jsonOptions));
        File.Move(tempPath, _stateFilePath, overwrite: true);
    }

    private static AppState? TryRead(string path)
    {
        try
        {
            // A bare "null" deserializes to null and so counts as unreadable too.
            return JsonSerializer.Deserialize<AppState>(File.ReadAllText(path), _jsonOptions);
        }
        // The rule-condition converter throws InvalidOperationException for a wrongly typed field.
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
