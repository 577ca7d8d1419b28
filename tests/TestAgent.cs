using System.Text.Json;
using Agent;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.Settings;

namespace Tests;

/// <summary>
/// An agent joined as Program joins it, with its own settings file and folder under the temp
/// folder. Its SFTP settings are the server that tests/run starts.
/// </summary>
internal class TestAgent
{
    public readonly string Dir = Directory.CreateTempSubdirectory("agent-test").FullName;
    public readonly AgentSettings Settings;
    public readonly CommonProcessBehaviour Behaviour;
    public readonly ProcessRegistry Registry;

    public TestAgent(Action<AgentSettings> configure = null)
    {
        // The upload user creates FtpLogsPath inside this folder.
        File.SetUnixFileMode(Dir, (UnixFileMode) Convert.ToInt32("777", 8));
        Settings = new AgentSettings
        {
            BuildsPath = Path.Combine(Dir, "builds"), SteamVRPath = Path.Combine(Dir, "vrserver"), IncludeCrashes = true,
            OnlyLatestLogs = true, FtpLogsHost = "localhost", FtpLogsPort = 2222, FtpLogsLogin = "agentlogs", FtpLogsPassword = "agentlogs",
            FtpLogsPath = Path.Combine(Dir, "uploads")
        };
        configure?.Invoke(Settings);
        var path = Path.Combine(Dir, "settings.json");
        File.WriteAllText(path, JsonSerializer.Serialize(Settings));
        (Behaviour, Registry) = Program.Create(path);
    }

    /// <summary>
    /// A copy of /bin/sleep at BuildsPath\Acme\Game\Bin\exeName. On Linux the backslashes are
    /// plain characters, so the file lies beside the builds folder.
    /// </summary>
    public ProcessDescriptor Game(string exeName, string seconds)
    {
        var path = GamePath(exeName);
        File.Copy("/bin/sleep", path);
        return new ProcessDescriptor
        {
            Name = Guid.NewGuid().ToString(), AppName = "Game", Path = path, Args = seconds, AppVersion = "1.0",
            PlaygroundId = 7, PlaygroundName = "Arena", SessionStarted = DateTime.Now, SessionType = "Training"
        };
    }

    /// <summary>
    /// The Saved folder of the game that Game makes, on the side "WindowsServer" or "WindowsNoEditor".
    /// </summary>
    public string Saved(string side) =>
        Path.Combine(Settings.BuildsPath, "Acme", "Game", side, Path.GetFileName(GamePath("Game")), "Saved");

    private string GamePath(string exeName) => Settings.BuildsPath + "\\Acme\\Game\\Bin\\" + exeName;

    /// <summary>
    /// A zombie, which nobody reaps where PID 1 does not, has ended too.
    /// </summary>
    public static bool Ended(int pid)
    {
        try
        {
            return File.ReadAllText($"/proc/{pid}/stat").Split(") ")[^1][0] == 'Z';
        }
        catch (IOException)
        {
            return true;
        }
    }

    public static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.Now > until) throw new TimeoutException();
            Thread.Sleep(100);
        }
    }
}
