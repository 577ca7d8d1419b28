/*
 * The logging contract with three levels, which LoggerProvider subclasses return from GetLogger.
 * LoggerTests shows each entry headed by the caller's file, member and line.
 */
using System;
using System.Runtime.CompilerServices;

namespace Core.Logger
{
    /// <summary>
    /// The compiler fills the caller's member, file and line at each call site.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Fatal takes only the exception, with no message.
        /// </summary>
        void Fatal(
            Exception exception,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0);

        /// <summary>
        /// The message defaults to empty, so an exception alone can be logged. LoggerTests passes
        /// null as the exception.
        /// </summary>
        void Error(
            Exception exception,
            string message = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0);

        void Info(
            string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0);
    }
}
