namespace BrowserChooser.Services;

/// <summary>
/// Keeps copies of state.json in a Backups folder beside it, named by time, so that a state file
/// that no longer parses can be restored from the newest good one.
/// </summary>
public class BackupController
{
    private const int KeptBackups = 10;

    private readonly string _stateFilePath;
    private readonly string _backupFolder;

    /// <summary>
    /// Works in the given folder, %APPDATA%\BrowserChooser when none is given (tests pass a
    /// temporary one).
    /// </summary>
    public BackupController(string? folder = null)
    {
        folder ??= PersistenceController.DefaultFolder;
        _stateFilePath = Path.Combine(folder, PersistenceController.StateFileName);
        _backupFolder = Path.Combine(folder, "Backups");
    }

    /// <summary>
    /// Copies state.json, if there is one, into Backups and keeps only the newest ten copies.
    /// </summary>
    public void BackUp()
    {
        if (!File.Exists(_stateFilePath)) return;
        Directory.CreateDirectory(_backupFolder);
        // UTC and a fixed-width stamp make name order the same as time order, across clock changes.
        File.Copy(_stateFilePath, Path.Combine(_backupFolder, $"state-{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.json"));
        foreach (var old in ListBackups().Skip(KeptBackups)) File.Delete(old);
    }

    /// <summary>
    /// The backup files, newest first.
    /// </summary>
    public IReadOnlyList<string> ListBackups() =>
        Directory.Exists(_backupFolder)
            ? Directory.GetFiles(_backupFolder, "state-*.json").OrderDescending(StringComparer.Ordinal).ToList()
            : [];
}
