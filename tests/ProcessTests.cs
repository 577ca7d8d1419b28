/*
 * Drive CommonProcessBehaviour through TestAgent on Linux, using /bin/sleep copies as games. The
 * tests check registration, failure on a missing file, a tree kill that spares SteamVRPath,
 * restart, and a game exiting by itself. Descendants walks the process tree through
 * ManagementObjectSearcher, which reads /proc here.
 */
using System.Diagnostics;
using System.Management;
using Agent.Models;

namespace Tests;

public class ProcessTests
{
    [Fact]
    public void Start_RunsTheGame_AndReplacesAnEntryOfTheSameName()
    {
        var agent = new TestAgent();
        var first = agent.Game("Game", "30");

        var result = agent.Behaviour.Start(first);

        Assert.Equal(StartProcessError.Success, result.Error);
        Assert.True(first.IsRun);
        Assert.False(TestAgent.Ended(first.PID));
        Assert.NotEqual(Guid.Empty, first.GUID);
        Assert.Same(first, agent.Registry.ByName(first.Name));

        // Same Name, no GUID: starting it must replace the registry entry for that name.
        var second = new ProcessDescriptor { Name = first.Name, Path = first.Path, Args = "30" };
        agent.Behaviour.Start(second);
        Assert.Same(second, agent.Registry.ByName(first.Name));

        agent.Behaviour.Stop(second);
        // Only the second process was stopped, so the first one is still running and is killed
        // directly.
        Process.GetProcessById(first.PID).Kill();
    }

    [Fact]
    public void Start_OfAMissingFile_Fails()
    {
        var agent = new TestAgent();
        // The path lies in the test folder and the file is never created.
        var result = agent.Behaviour.Start(new ProcessDescriptor { Name = "missing", Path = Path.Combine(agent.Dir, "missing") });

        Assert.Equal(StartProcessError.Fail, result.Error);
        Assert.NotEmpty(result.ErrorText);
        // A failed start leaves nothing in the registry.
        Assert.Throws<KeyNotFoundException>(() => agent.Registry.ByName("missing"));
    }

    [Fact]
    public void Stop_KillsTheGameAndItsChildren_ButSparesSteamVR()
    {
        var agent = new TestAgent();
        File.Copy("/bin/sleep", agent.Settings.SteamVRPath);
        var game = Path.Combine(agent.Dir, "game.sh");
        // The script starts the SteamVRPath copy, a plain sleep, and a shell that runs sleep. That
        // makes four descendants below the script's own PID.
        File.WriteAllText(game, $"#!/bin/sh\n'{agent.Settings.SteamVRPath}' 60 &\nsleep 60 &\nsh -c 'sleep 60; :' &\nwait\n");
        File.SetUnixFileMode(game, (UnixFileMode) Convert.ToInt32("755", 8));
        var pd = new ProcessDescriptor { Name = "game", Path = game };
        agent.Behaviour.Start(pd);
        List<int> tree = null;
        TestAgent.WaitFor(() => (tree = Descendants(pd.PID)).Count == 4);
        Thread.Sleep(2500); // the SteamVR watcher polls once a second
        // Matched by executable path, since the SteamVR copy runs under a different file name than
        // /bin/sleep.
        var steamVR = tree.Single(pid => Process.GetProcessById(pid).MainModule?.FileName == agent.Settings.SteamVRPath);

        var result = agent.Behaviour.Stop(pd);

        Assert.Equal(StartProcessError.Success, result.Error);
        // Every descendant except the SteamVR copy must end, and so must the script itself.
        TestAgent.WaitFor(() => tree.Where(pid => pid != steamVR).Append(pd.PID).All(TestAgent.Ended));
        Assert.False(TestAgent.Ended(steamVR));
        Assert.False(pd.IsRun);
        Assert.Throws<KeyNotFoundException>(() => agent.Registry.ByName("game"));
        // Cleanup, since Stop was expected to leave this process alive.
        Process.GetProcessById(steamVR).Kill();
    }

    [Fact]
    public void Restart_KeepsTheGuid_AndStartsANewProcess()
    {
        var agent = new TestAgent();
        var pd = agent.Game("Game", "30");
        agent.Behaviour.Start(pd);
        // Taken before Restart, which may update the same descriptor object.
        var (guid, pid) = (pd.GUID, pd.PID);

        var result = agent.Behaviour.Restart(agent.Registry.ByName(pd.Name));

        Assert.Equal(StartProcessError.Success, result.Error);
        Assert.Equal(guid, result.ProcessDescriptor.GUID);
        Assert.NotEqual(pid, result.ProcessDescriptor.PID);
        Assert.False(TestAgent.Ended(result.ProcessDescriptor.PID));
        // The old process must end after the restart.
        TestAgent.WaitFor(() => TestAgent.Ended(pid));
        agent.Behaviour.Stop(pd);
    }

    [Fact]
    public void AGameThatExitsByItself_TurnsNotRunning()
    {
        var agent = new TestAgent();
        // Args "2" makes the game exit after two seconds.
        var pd = agent.Game("Game", "2");
        agent.Behaviour.Start(pd);

        // Read through the registry, so the entry there must show the exit.
        TestAgent.WaitFor(() => !agent.Registry.ByName(pd.Name).IsRun);
    }

    /// <summary>
    /// Recursive and pre-order: each child comes before its own descendants.
    /// </summary>
    private static List<int> Descendants(int pid) =>
        new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={pid}").Get()
            .Cast<ManagementObject>()
            .Select(child => Convert.ToInt32(child["ProcessID"]))
            .SelectMany(child => Descendants(child).Prepend(child))
            .ToList();
}
