namespace Finder;

/// <summary>
/// Decides whether the application exits once a refresh has finished.
/// </summary>
static class LifetimePolicy
{
    /// <summary>
    /// An explicit exit always wins; otherwise the app only exits when the window is hidden and
    /// tray residency is off.
    /// </summary>
    public static bool ExitAfterRefresh(bool windowHidden, bool keepInTray, bool explicitExit) =>
        explicitExit || (windowHidden && !keepInTray);
}
