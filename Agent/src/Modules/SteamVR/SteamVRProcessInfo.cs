using Agent.Modules.Settings;

namespace Agent.Modules.SteamVR;

/// <summary>
/// Watches SteamVR for the agent's life, so that stopping a game spares it.
/// </summary>
public class SteamVRProcessInfo
{
    public SteamVRProcessInfo(SettingsService settingsService)
    {
        Watcher = new AppProcessWatcher(settingsService.Settings.Item().SteamVRPath);
    }

    public AppProcessWatcher Watcher { get; }
}
