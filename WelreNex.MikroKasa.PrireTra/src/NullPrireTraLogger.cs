namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Log, který nic nezapisuje (když cesta k logu není zadaná).
    /// </summary>
    public sealed class NullPrireTraLogger : IPrireTraLogger
    {
        public static readonly NullPrireTraLogger Instance = new NullPrireTraLogger();

        private NullPrireTraLogger()
        {
        }

        public void Log(PrireTraLogLevel level, string message)
        {
        }
    }
}
