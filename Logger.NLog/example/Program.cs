/*
 * Exercises the NLog-based provider. It initializes the provider with a component name, writes an
 * info, an error and a fatal entry, disposes the logger and logs once more. It then prints the
 * folder where the logs are expected, which LoggerTests compares with its own path.
 */
using System;
using System.IO;
using System.Reflection;
using Logger.NLog;

// NLogProvider names the log folder after these: LocalApplicationData/Acme/LoggerExample/component.
[assembly: AssemblyTrademark("Acme")]

namespace Logger.NLog.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The component names the last folder level, so each caller can get a folder of its
            // own.
            var component = args.Length > 0 ? args[0] : "Example";
            var provider = new NLogProvider();
            provider.Init(new NLogConfiguration { Component = component });

            var logger = provider.GetLogger();
            logger.Info("Example started");
            logger.Error(new InvalidOperationException("Example error"), "Example message");
            logger.Fatal(new ApplicationException("Example fatal"));
            ((IDisposable) logger).Dispose();
            // Written after disposal; LoggerTests checks that this text reaches no file.
            logger.Info("Written after dispose");

            Console.WriteLine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Acme", "LoggerExample", component));
        }
    }
}
