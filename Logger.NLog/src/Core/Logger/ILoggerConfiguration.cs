namespace Core.Logger
{
    /// <summary>
    /// What a provider needs to set up its logger; each provider adds its own settings.
    /// </summary>
    public interface ILoggerConfiguration
    {
    }
}
