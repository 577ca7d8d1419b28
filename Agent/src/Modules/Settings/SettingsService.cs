using System.Text.Json;

namespace Agent.Modules.Settings;

/// <summary>
/// Reads the agent's settings from a JSON file once, when it is built.
/// </summary>
public class SettingsService
{
    public SettingsService(string path)
    {
        Settings = new SettingsItem<AgentSettings>(JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(path)));
    }

    public SettingsItem<AgentSettings> Settings { get; }
}

public class SettingsItem<T>(T item)
{
    public T Item() => item;
}
