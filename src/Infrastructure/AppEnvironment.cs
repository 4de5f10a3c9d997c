using System;
using BrowserChooser.Services;

namespace BrowserChooser.Infrastructure;

/// <summary>
/// The central dependency container. Owns every shared service — created once
/// on first access and reachable from everywhere as AppEnvironment.Shared.
/// </summary>
public sealed class AppEnvironment
{
    /// <summary>
    /// Set only here at construction; unlike Router and PromptController it has no internal setter,
    /// so it cannot be replaced later.
    /// </summary>
    public AppStore Store { get; }

    public URLRouter Router { get; internal set; }

    public IPromptController PromptController { get; internal set; }

    // Lazy so it's constructed on first access; a second call returns the same instance.
    public static AppEnvironment Shared => _instance.Value;
    private static readonly Lazy<AppEnvironment> _instance = new(() =>
    {
        var persistence = new PersistenceController();

        // Shared singleton store with all real services.
        var backupController    = new BackupController();
        // Wired into persistence before the store is built, so the store starts with a persistence
        // controller that already has its backup controller.
        persistence.BackupController = backupController;
        var store = new AppStore(persistence, launchAtLoginController: null, backupController: backupController);

        // NoOp until the real prompt controller is installed.
        var promptController = new NoOpPromptController();

        // The router receives the no-op prompt controller; assigning PromptController later does
        // not update the router's copy, so Router must be swapped as well.
        var router = new URLRouter(store, promptController);

        return new AppEnvironment(store, router, promptController);
    });

    private AppEnvironment(AppStore store, URLRouter router, IPromptController promptController)
    {
        Store            = store;
        Router           = router;
        PromptController = promptController;
    }

    /// <summary>
    /// Factory for tests. Not exercised from the production launch path.
    /// </summary>
    public static AppEnvironment CreateForTest(
        AppStore store,
        URLRouter router,
        IPromptController promptController)
    {
        return new AppEnvironment(store, router, promptController);
    }
}
