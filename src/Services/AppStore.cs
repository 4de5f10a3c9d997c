using BrowserChooser.Models;

namespace BrowserChooser.Services;

/// <summary>
/// Holds the live AppState and writes it back after changes, so that the UI and the router share
/// one state that survives a restart.
/// </summary>
public sealed class AppStore
{
    // Long enough that a burst of updates (a discovery merge, a run of edits) is written once.
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

    private readonly object _lock = new();
    private readonly PersistenceController _persistence;
    private readonly LaunchAtLoginController? _launchAtLoginController;
    private readonly BackupController? _backupController;
    private readonly Timer _saveTimer;
    private bool _savePending;
    private bool _backedUp;

    /// <summary>
    /// Loads the state through the persistence controller. Both other controllers may be null:
    /// then launch at login is left alone and no backup is made.
    /// </summary>
    public AppStore(PersistenceController persistence, LaunchAtLoginController? launchAtLoginController, BackupController? backupController)
    {
        _persistence = persistence;
        _launchAtLoginController = launchAtLoginController;
        _backupController = backupController;
        State = persistence.Load();
        _saveTimer = new Timer(_ => SaveFromTimer());
    }

    /// <summary>
    /// The live state. Change it only through Update, so that the change is saved.
    /// </summary>
    public AppState State { get; }

    /// <summary>
    /// Applies the change under the store's lock, since the router calls this from thread-pool
    /// threads and the UI from its own, then schedules a save.
    /// </summary>
    public void Update(Action<AppState> change)
    {
        lock (_lock)
        {
            var launchAtLogin = State.Settings.LaunchAtLogin;
            change(State);
            if (State.Settings.LaunchAtLogin != launchAtLogin)
                _launchAtLoginController?.SetEnabled(State.Settings.LaunchAtLogin);

            _savePending = true;
            // Each update pushes the save back, so a burst ends in a single write.
            _saveTimer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Writes a scheduled save at once; App calls it on exit so that no change is lost.
    /// </summary>
    public void FlushPendingWrite()
    {
        lock (_lock)
        {
            if (!_savePending) return;
            _saveTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            if (!_backedUp)
            {
                // The file is still as it was at launch: it is kept before this run's first save.
                _backupController?.BackUp();
                _backedUp = true;
            }
            _persistence.Save(State);
            _savePending = false;
        }
    }

    private void SaveFromTimer()
    {
        try
        {
            FlushPendingWrite();
        }
        // An exception on a timer thread would end the process; the save stays pending, so the
        // next update or the flush at exit tries again.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
