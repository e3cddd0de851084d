namespace Reprise.Launcher
{
    // The widget a game setting is offered with.
    internal enum SettingKind
    {
        Toggle,
        Number,
        Choice,
        Resolution
    }
}
