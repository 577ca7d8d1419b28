/*
 * Builds the process-wide NLog configuration and wraps the logger named "App". Init replaces
 * LogManager.Configuration with an empty one, then CreateLogger sets the static LogFolderPath and
 * adds a file target plus a single-level rule for each of Fatal, Error and Info, so each level
 * lands in its own file. Init must run before Logger is used.
 */
using System;
using System.IO;
using System.Reflection;
using Core.Logger;
using global::NLog;
using global::NLog.Common;
using global::NLog.Config;
using global::NLog.Targets;
using ILogger = Core.Logger.ILogger;

namespace Logger.NLog
{
    public sealed class NLogProvider : LoggerProvider<ILogger, ILoggerConfiguration>
    {
        private const string LogFolderName = "Logs";
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; a log file above this size is archived.
        /// </summary>
        private const long ArchiveAboveSize = 1024 * 1024 * 5;
        /// <summary>
        /// Captured once per process, so every file of one run shares the same date folder and time
        /// prefix.
        /// </summary>
        private static readonly DateTime StartTime = DateTime.UtcNow;

        private static string LogFolderPath;

        protected override ILogger Logger { get; set; }

        public override void Init(ILoggerConfiguration configuration)
        {
            LogManager.Configuration = new LoggingConfiguration();
            // The cast throws InvalidCastException for any configuration that is not an
            // NLogConfiguration.
            Logger = CreateLogger((NLogConfiguration) configuration);
        }

        private static NLogLogger CreateLogger(NLogConfiguration configuration)
        {
            void AddTargetAndRule(LogLevel level)
            {
                // For Error the target is named AppError and writes <date>\<start time>_Error.log
                // under LogFolderPath; archives roll daily or above 5 MB into Archive, keeping at
                // most 30.
                var target = new FileTarget("App" + level.Name)
                {
                    FileName =
                        $@"{LogFolderPath}\{StartTime:yyyy-MM-dd}\{StartTime:HH-mm-ss}_{level.Name}.log",
                    Layout = "${longdate} ${message} ${newline}",
                    ArchiveFileName = $@"{LogFolderPath}\Archive\{StartTime:yyyy-MM-dd}_{level.Name}.log",
                    ArchiveAboveSize = ArchiveAboveSize,
                    ArchiveEvery = FileArchivePeriod.Day,
                    ArchiveNumbering = ArchiveNumberingMode.Rolling,
                    MaxArchiveFiles = 30
                };
                LogManager.Configuration.AddTarget(target);
                LogManager.Configuration.AddRuleForOneLevel(level, target, "App");
            }

            #region Конфигурирование

            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var company = assembly.GetTrademark();
            var productName = assembly.GetProductName();
            var component = configuration.Component;
            // Must be assigned before AddTargetAndRule runs, because the target file names read
            // it.
            LogFolderPath = Path.Combine(local, company, productName, component, LogFolderName);

            LogManager.ThrowExceptions = false;
            InternalLogger.LogLevel = LogLevel.Off;
            InternalLogger.LogFile = Path.Combine(LogFolderPath, "nlog-internal.log");

            AddTargetAndRule(LogLevel.Fatal);
            AddTargetAndRule(LogLevel.Error);
            AddTargetAndRule(LogLevel.Info);

            LogManager.Configuration.Reload();
            // Applies the new rules to loggers that already exist, including an earlier "App"
            // logger.
            LogManager.ReconfigExistingLoggers();

            #endregion

            return new NLogLogger(LogManager.GetLogger("App"));
        }
    }
}
