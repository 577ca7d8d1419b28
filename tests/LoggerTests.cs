using System.Diagnostics;

namespace Tests;

public class LoggerTests
{
    /// <summary>
    /// The test host has no trademark, so NLogProvider runs in the built example, a child process.
    /// </summary>
    [Fact]
    public void TheExample_WritesOneFileALevel_AndNothingAfterDispose()
    {
        var component = "test-" + Guid.NewGuid();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Acme", "LoggerExample", component);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), component])
            { RedirectStandardOutput = true };

        using (var example = Process.Start(start))
        {
            Assert.Equal(folder, example.StandardOutput.ReadToEnd().Trim());
            example.WaitForExit();
            Assert.Equal(0, example.ExitCode);
        }

        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        string Log(string level) => File.ReadAllText(files.Single(f => f.EndsWith($"_{level}.log")));
        Assert.Equal(3, files.Length);
        Assert.Matches(@"Program\.cs Main \(line [1-9]\d*\):\r?\nExample started", Log("Info"));
        Assert.Matches(@"Program\.cs Main\(line [1-9]\d*\):\r?\nExample message\r?\nSystem.InvalidOperationException: Example error", Log("Error"));
        Assert.Matches(@"Program\.cs Main\(line [1-9]\d*\):\r?\nSystem.ApplicationException: Example fatal", Log("Fatal"));
        Assert.DoesNotContain(files, f => File.ReadAllText(f).Contains("after dispose"));
        Directory.Delete(folder, true);
    }
}
