/*
 * Carries the component name that NLogProvider inserts into the log folder path.
 */
using Core.Logger;

namespace Logger.NLog
{
    public class NLogConfiguration : ILoggerConfiguration
    {
        public string Component { get; set; }
    }
}
