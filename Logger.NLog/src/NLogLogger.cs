/*
 * Forwards messages to one NLog logger, prefixing each with the caller's file path, member name
 * and line number followed by CRLF; Dispose detaches that logger from the process-wide NLog
 * configuration by removing every rule whose name pattern matches it, together with that rule's
 * targets.
 */
using System;
using System.Linq;
using Core.Logger;
using global::NLog;
using ILogger = Core.Logger.ILogger;

namespace Logger.NLog
{
    public class NLogLogger : ILogger, IDisposable
    {
        private readonly global::NLog.Logger _logger;

        internal NLogLogger(global::NLog.Logger logger)
        {
            _logger = logger;
        }

        public void Fatal(
            Exception exception,
            string memberName = "",
            string sourceFilePath = "",
            int sourceLineNumber = 0)
        {
            var message =
                $"{sourceFilePath} {memberName}(line {sourceLineNumber}):\r\n{exception}";
            _logger.Fatal(message);
        }

        public void Error(
            Exception exception,
            string message = "",
            string memberName = "",
            string sourceFilePath = "",
            int sourceLineNumber = 0)
        {
            var str =
                $"{sourceFilePath} {memberName}(line {sourceLineNumber}):\r\n{message}\r\n{exception}";
            _logger.Error(str);
        }

        public void Info(
            string message,
            string memberName = "",
            string sourceFilePath = "",
            int sourceLineNumber = 0)
        {
            var str =
                $"{sourceFilePath} {memberName} (line {sourceLineNumber}):\r\n{message}";
            _logger.Info(str);
        }

        public void Dispose()
        {
            // ToList snapshots the rules and targets, so removing them inside the loops does not
            // change the collections being enumerated.
            foreach (var rule in LogManager.Configuration.LoggingRules.ToList())
            {
                if (!rule.NameMatches(_logger.Name)) continue;
                foreach (var target in rule.Targets.ToList())
                    LogManager.Configuration.RemoveTarget(target.Name);
                LogManager.Configuration.LoggingRules.Remove(rule);
            }
        }
    }
}
