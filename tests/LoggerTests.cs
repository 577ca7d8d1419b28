/*
 * Check the NLog provider's file output. One test runs the built example as a child process and
 * reads back the per-level files it wrote. The other initializes the provider in the test host,
 * writes large entries, and checks that archived files stay split by level.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Logger.NLog;

namespace Tests;

public class LoggerTests
{
    /// <summary>
    /// The test host has no trademark, so NLogProvider runs in the built example, a child process.
    /// </summary>
    [Fact]
    public void TheExample_WritesOneFileALevel_AndNothingAfterDispose()
    {
        // A fresh GUID gives each run a folder of its own, deleted at the end.
        var component = "test-" + Guid.NewGuid();
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Acme", "LoggerExample", component);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), component])
            { RedirectStandardOutput = true };

        using (var example = Process.Start(start))
        {
            // The example prints its log folder, tying its path to the one built here.
            Assert.Equal(folder, example.StandardOutput.ReadToEnd().Trim());
            example.WaitForExit();
            Assert.Equal(0, example.ExitCode);
        }

        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        string Log(string level) => File.ReadAllText(files.Single(f => f.EndsWith($"_{level}.log")));
        // Exactly three files, one each for Info, Error and Fatal. The entry written after dispose
        // adds none.
        Assert.Equal(3, files.Length);
        // The Info header has a space before "(line", while the Error and Fatal headers below have
        // none. The regexes pin that exact layout.
        Assert.Matches(@"Program\.cs Main \(line [1-9]\d*\):\r?\nExample started", Log("Info"));
        Assert.Matches(@"Program\.cs Main\(line [1-9]\d*\):\r?\nExample message\r?\nSystem.InvalidOperationException: Example error", Log("Error"));
        Assert.Matches(@"Program\.cs Main\(line [1-9]\d*\):\r?\nSystem.ApplicationException: Example fatal", Log("Fatal"));
        Assert.DoesNotContain(files, f => File.ReadAllText(f).Contains("after dispose"));
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Runs in the test host with the example as its entry assembly, for the trademark and product.
    /// </summary>
    [Fact]
    public void EachLevel_ArchivesIntoFilesOfItsOwn()
    {
        var component = "test-" + Guid.NewGuid();
        var entryAssembly = Assembly.GetEntryAssembly();
        var provider = new NLogProvider();
        // Makes the example the entry assembly so Init reads its trademark. The finally restores
        // the host's entry assembly for other tests.
        Assembly.SetEntryAssembly(Assembly.Load("Example"));
        try
        {
            provider.Init(new NLogConfiguration { Component = component });
        }
        finally
        {
            Assembly.SetEntryAssembly(entryAssembly);
        }

        var logger = provider.GetLogger();
        // One-million-character messages, six rounds per level, so each level's file grows enough
        // to be archived.
        var megabyte = new string('x', 1024 * 1024);
        for (var i = 0; i < 6; i++)
        {
            logger.Info("info " + megabyte);
            logger.Error(null, "error " + megabyte);
        }
        ((IDisposable) logger).Dispose();

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Acme", "LoggerExample", component);
        var archives = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => f.Contains("Archive")).ToList();
        // Archive names end in "_Level.log" or "_Level.N.log". Group 1 collects the level, and
        // exactly Error and Info must appear.
        Assert.Equal(["Error", "Info"],
            archives.Select(f => Regex.Match(f, @"_([A-Za-z]+)(\.\d+)?\.log$").Groups[1].Value).Distinct().Order());
        // An Info archive must hold no error text, and an Error archive no info text.
        Assert.All(archives, f => Assert.DoesNotContain(f.Contains("_Info") ? "error " : "info ", File.ReadAllText(f)));
        Directory.Delete(folder, true);
    }
}
