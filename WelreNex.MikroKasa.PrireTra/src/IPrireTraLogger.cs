namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Severity passed to IPrireTraLogger.
    /// </summary>
    public enum PrireTraLogLevel
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Logging hook for client calls, with a level and a text message only.
    /// </summary>
    public interface IPrireTraLogger
    {
        void Log(PrireTraLogLevel level, string message);
    }
}
