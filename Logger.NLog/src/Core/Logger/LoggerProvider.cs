namespace Core.Logger
{
    public abstract class LoggerProvider<TLogger, TConfiguration>
        where TLogger : ILogger
        where TConfiguration : ILoggerConfiguration
    {
        protected abstract TLogger Logger { get; set; }

        public abstract void Init(TConfiguration configuration);

        /// <summary>
        /// The logger that the last Init made.
        /// </summary>
        public TLogger GetLogger() => Logger;
    }
}
