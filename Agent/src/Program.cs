/*
 * Runs the agent as a console loop. Create builds the settings, registry and process behaviour
 * from a settings file. Main then parses each input line into a command, runs it against the
 * behaviour and prints one reply line. Any exception becomes an "error:" line, so one bad command
 * does not end the loop.
 */
using System.Text.Json;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using Serilog;

namespace Agent;

/// <summary>
/// Reads commands from standard input, one a line, in place of the server that sends them:
/// "start {ProcessDescriptor as JSON}", "stop NAME", "restart NAME".
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        // The first argument, if given, replaces the default settings.json next to the executable.
        var (behaviour, registry) = Create(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json"));

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // The limit of 2 keeps spaces inside the JSON or the name intact. A bare "stop" yields
            // one part, so parts[1] throws and is reported through the catch below.
            var parts = line.Trim().Split(' ', 2);
            if (parts[0] == "") continue;
            try
            {
                var result = parts[0] switch
                {
                    "start" => behaviour.Start(JsonSerializer.Deserialize<ProcessDescriptor>(parts[1])),
                    "stop" => behaviour.Stop(registry.ByName(parts[1])),
                    "restart" => behaviour.Restart(registry.ByName(parts[1])),
                    _ => throw new ArgumentException($"Unknown command {parts[0]}")
                };
                // Reply layout: outcome code, descriptor serialized as JSON, then the error text.
                Console.WriteLine($"{result.Error} {JsonSerializer.Serialize(result.ProcessDescriptor)} {result.ErrorText}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Program and the tests' TestAgent both call this, so they wire the agent the same way. The
    /// registry is returned as well so that stop and restart can find descriptors by name.
    /// </summary>
    internal static (CommonProcessBehaviour, ProcessRegistry) Create(string settingsPath)
    {
        var settingsService = new SettingsService(settingsPath);
        var registry = new ProcessRegistry();
        var behaviour = new CommonProcessBehaviour(registry, settingsService, new SteamVRService(),
            new SteamVRProcessInfo(settingsService), new ProcessesService());
        return (behaviour, registry);
    }
}
