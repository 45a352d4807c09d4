// Stand-in for the EET client library (logging part): only the members mikroKASA calls.
using System;
using System.Text.RegularExpressions;

namespace WelreNex.EET.Logging
{
    /// <summary>
    /// Úroveň zápisu do logu; <see cref="None"/> je nejvyšší a nezapisuje se nikdy.
    /// </summary>
    public enum EetLogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        None,
    }

    /// <summary>
    /// Cíl logu komunikace s EET.
    /// </summary>
    public interface IEetLogger
    {
        bool IsEnabled(EetLogLevel level);

        void Log(EetLogLevel level, string message, Exception exception = null);
    }

    /// <summary>
    /// Logger, který nic nezapisuje.
    /// </summary>
    public sealed class NullEetLogger : IEetLogger
    {
        public static NullEetLogger Instance { get; } = new NullEetLogger();

        private NullEetLogger()
        {
        }

        public bool IsEnabled(EetLogLevel level)
        {
            return false;
        }

        public void Log(EetLogLevel level, string message, Exception exception = null)
        {
        }
    }

    /// <summary>
    /// Zápis se šablonou: zástupné názvy v závorkách <c>{Name}</c> se po řadě nahradí argumenty.
    /// </summary>
    public static class EetLoggerExtensions
    {
        private static readonly Regex s_placeholder = new Regex(@"\{[^{}]+\}");

        public static void LogError(this IEetLogger logger, string template, params object[] args)
        {
            Write(logger, EetLogLevel.Error, template, args);
        }

        public static void LogWarning(this IEetLogger logger, string template, params object[] args)
        {
            Write(logger, EetLogLevel.Warning, template, args);
        }

        public static void LogInformation(this IEetLogger logger, string template, params object[] args)
        {
            Write(logger, EetLogLevel.Info, template, args);
        }

        public static void LogDebug(this IEetLogger logger, string template, params object[] args)
        {
            Write(logger, EetLogLevel.Debug, template, args);
        }

        private static void Write(IEetLogger logger, EetLogLevel level, string template, object[] args)
        {
            if (logger == null || !logger.IsEnabled(level))
                return;

            // Placeholders take the arguments in order; one without an argument stays as it is.
            int index = 0;
            string message = s_placeholder.Replace(template ?? "", match =>
                args != null && index < args.Length ? Convert.ToString(args[index++], System.Globalization.CultureInfo.InvariantCulture) ?? "" : match.Value);
            logger.Log(level, message);
        }
    }
}
