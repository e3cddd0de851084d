namespace Reprise.Launcher
{
    // Where a build stands on this PC, as the status marks show it.
    public enum BuildStatus
    {
        NotInstalled,
        Installed,
        UpdateAvailable
    }
}
