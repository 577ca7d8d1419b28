/*
 * Exercise the log archive upload that follows a game's end. Each test writes fake Saved logs and
 * crashes and starts a /bin/sleep copy as the game. It then lets the game exit or stops it, and
 * inspects the zip the SFTP server received. Uploaded and Archives poll the server folder and the
 * temp folder, so the tests wait on files instead of on a call returning.
 */
using System.IO.Compression;
using Agent.Models;

namespace Tests;

public class LogUploadTests
{
    [Fact]
    public void AClientGameThatExitsByItself_UploadsItsNewestLogAndCrash_ThenDeletesThem()
    {
        // Args "2" makes the game sleep two seconds, so it exits without a Stop.
        var agent = new TestAgent(s => s.EnableFtpLogs = true);
        var pd = agent.Game("Game", "2");
        var client = agent.Saved("WindowsNoEditor");
        // Backdated by five minutes, so with OnlyLatestLogs (true in TestAgent) only new.log is
        // expected in the zip.
        Write(Path.Combine(client, "Logs", "old.log")).LastWriteTime = DateTime.Now.AddMinutes(-5);
        Write(Path.Combine(client, "Logs", "new.log"));
        Write(Path.Combine(client, "Crashes", "Crash1", "crash.txt"));

        agent.Behaviour.Start(pd);
        var zip = Uploaded(agent, pd);

        // Layout: FtpLogsPath, then the date, then "7 Arena" from PlaygroundId and PlaygroundName,
        // then AppName, then session time and type. The crash folder adds the trailing CRASH.
        var expectedDir = Path.Combine(agent.Settings.FtpLogsPath, $"{DateTime.Now:yyyy.MM.dd}", "7 Arena", "Game",
            $"{pd.SessionStarted:HH-mm-ss} Training CRASH");
        Assert.Equal(expectedDir, Path.GetDirectoryName(zip));
        // The zip name ends with the crash mark, the descriptor's Name and its AppVersion "1.0".
        Assert.EndsWith($" CRASH {pd.Name} 1.0.zip", zip);
        // Entries start at the side folder, and only the newest log and the crash are packed.
        Assert.Equal(["WindowsNoEditor/Crashes/Crash1/crash.txt", "WindowsNoEditor/Logs/new.log"], Entries(zip));
        // After a successful upload the crash folder is deleted.
        TestAgent.WaitFor(() => !Directory.Exists(Path.Combine(client, "Crashes", "Crash1")));
    }

    [Fact]
    public void AServerGameStopped_UploadsEveryLog_AndOnlyTheServersCrash()
    {
        // OnlyLatestLogs off, so every log of both sides is expected.
        var agent = new TestAgent(s => (s.EnableFtpLogs, s.OnlyLatestLogs) = (true, false));
        // A server executable name. The expected entries include the client's log but not its
        // crash.
        var pd = agent.Game("GameServer-Win64-Shipping", "30");
        var (server, client) = (agent.Saved("WindowsServer"), agent.Saved("WindowsNoEditor"));
        Write(Path.Combine(server, "Logs", "a.log"));
        Write(Path.Combine(server, "Logs", "b.log"));
        Write(Path.Combine(client, "Logs", "c.log"));
        Write(Path.Combine(server, "Crashes", "S1", "s.txt"));
        Write(Path.Combine(client, "Crashes", "C1", "c.txt"));

        agent.Behaviour.Start(pd);
        // Here an explicit Stop, not a self-exit, leads to the upload.
        agent.Behaviour.Stop(pd);

        Assert.Equal(
            ["WindowsNoEditor/Logs/c.log", "WindowsServer/Crashes/S1/s.txt", "WindowsServer/Logs/a.log", "WindowsServer/Logs/b.log"],
            Entries(Uploaded(agent, pd)));
    }

    [Fact]
    public void AFailedUpload_KeepsTheCrashFolder()
    {
        // Port 1 instead of the test server's 2222 makes the upload fail. The 2-second delay
        // leaves the archive visible long enough to observe.
        var agent = new TestAgent(s => (s.EnableFtpLogs, s.FtpLogsPort, s.DelayBeforeRemoveLogArchiveInSeconds) = (true, 1, 2));
        var pd = agent.Game("Game", "30");
        var crash = Path.Combine(agent.Saved("WindowsNoEditor"), "Crashes", "Crash1");
        Write(Path.Combine(crash, "crash.txt"));

        agent.Behaviour.Start(pd);
        agent.Behaviour.Stop(pd);

        // The archive stays for the two seconds after the upload's end.
        TestAgent.WaitFor(() => Archives(pd).Length == 1);
        TestAgent.WaitFor(() => Archives(pd).Length == 0);
        // A failed upload must not remove the crash it could not deliver.
        Assert.True(Directory.Exists(crash));
    }

    private static FileInfo Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, path);
        return new FileInfo(path);
    }

    /// <summary>
    /// Each descriptor's Name is a fresh GUID, so this pattern matches only this test's archive.
    /// </summary>
    private static string[] Archives(ProcessDescriptor pd) => Directory.GetFiles(Path.GetTempPath(), $"* {pd.Name} 1.0.zip");

    /// <summary>
    /// Waits for the zip on the server and for the archive's deletion from the temp folder, which
    /// follows the upload's end (delay 0).
    /// </summary>
    private static string Uploaded(TestAgent agent, ProcessDescriptor pd)
    {
        string[] zips = [];
        // Waits until exactly one zip is on the server and the local archive is gone. zips is
        // captured by the lambda so its last listing is returned.
        TestAgent.WaitFor(() => Directory.Exists(agent.Settings.FtpLogsPath)
            && (zips = Directory.GetFiles(agent.Settings.FtpLogsPath, "*.zip", SearchOption.AllDirectories)).Length == 1
            && Archives(pd).Length == 0);
        return zips[0];
    }

    private static string[] Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(e => e.FullName).Order().ToArray();
    }
}
