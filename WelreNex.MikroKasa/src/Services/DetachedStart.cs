/*
 * Starts a second copy of the running executable with window and subject arguments, marking the
 * child through an environment variable that the child reads and removes via IsDetachedChild.
 * TryStart builds the start info with CreateStartInfo, grants foreground activation, then launches
 * the process, turning every failure into an error message instead of an exception. All
 * environment, process and path access goes through injected delegates, and the parameterless
 * constructor wires the real system calls.
 */
using System;
using System.Diagnostics;
using WelreNex.MikroKasa.CommandLine;

namespace WelreNex.MikroKasa.Services
{
    /// Spuštění oddělené instance programu. Oddělená instance dostane značku
    /// v proměnných prostředí, která se dědí do potomka.
    public sealed class DetachedStart
    {
        public const string ENVIRONMENT_VARIABLE = "WELRENEX_MIKROKASA_DETACHED";
        public const string ENVIRONMENT_VALUE = "1";

        private readonly Func<string, string> m_getVariable;
        private readonly Action<string, string> m_setVariable;
        private readonly Func<ProcessStartInfo, bool> m_startProcess;
        private readonly Func<string> m_getExecutablePath;
        private readonly Func<string> m_getCurrentDirectory;
        private readonly Action m_allowActivation;

        /// <summary>
        /// Reads the path of the current process's main module, so the child runs the same
        /// executable in the current working directory.
        /// </summary>
        public DetachedStart()
            : this(Environment.GetEnvironmentVariable,
                Environment.SetEnvironmentVariable,
                StartProcess,
                () => Process.GetCurrentProcess().MainModule.FileName,
                () => Environment.CurrentDirectory,
                SingleInstance.AllowActivation)
        {
        }

        /// <summary>
        /// Any null delegate throws ArgumentNullException immediately, so later calls need no null
        /// checks.
        /// </summary>
        public DetachedStart(Func<string, string> getVariable, Action<string, string> setVariable,
            Func<ProcessStartInfo, bool> startProcess, Func<string> getExecutablePath,
            Func<string> getCurrentDirectory, Action allowActivation)
        {
            m_getVariable = getVariable ?? throw new ArgumentNullException(nameof(getVariable));
            m_setVariable = setVariable ?? throw new ArgumentNullException(nameof(setVariable));
            m_startProcess = startProcess ?? throw new ArgumentNullException(nameof(startProcess));
            m_getExecutablePath = getExecutablePath ?? throw new ArgumentNullException(nameof(getExecutablePath));
            m_getCurrentDirectory = getCurrentDirectory ?? throw new ArgumentNullException(nameof(getCurrentDirectory));
            m_allowActivation = allowActivation ?? throw new ArgumentNullException(nameof(allowActivation));
        }

        /// Je tohle oddělená instance? Značka se spotřebuje jen jednou, proto
        /// ji metoda po přečtení smaže.
        public bool IsDetachedChild()
        {
            string value = m_getVariable(ENVIRONMENT_VARIABLE);
            if (value == null)
            {
                return false;
            }

            // Any non-null value is cleared, even one other than "1", and such a value still
            // returns false; after clearing, processes started later from this one do not inherit
            // it.
            m_setVariable(ENVIRONMENT_VARIABLE, null);
            return value == ENVIRONMENT_VALUE;
        }

        /// Argumenty potomka – požadované okno a subjekt; značka oddělené
        /// instance jde do proměnných prostředí.
        public ProcessStartInfo CreateStartInfo(RequestedWindow? window, string subjectId)
        {
            var arguments = new System.Collections.Generic.List<string>();
            if (window != null)
            {
                arguments.Add("/okno:" + OpenRequestReader.Format(window.Value));
            }

            if (!string.IsNullOrEmpty(subjectId))
            {
                arguments.Add("/subjekt:" + subjectId);
            }

            // With neither a window nor a non-empty subject there is nothing to open; the thrown
            // ArgumentException is caught by TryStart and reported as an error.
            if (arguments.Count == 0)
            {
                throw new ArgumentException("Zadejte okno nebo subjekt.", nameof(subjectId));
            }

            // Arguments are joined with single spaces, for example "/okno:<formatted window>
            // /subjekt:A1" when both are given.
            var startInfo = new ProcessStartInfo(m_getExecutablePath(), string.Join(" ", arguments))
            {
                WorkingDirectory = m_getCurrentDirectory(),
                UseShellExecute = false
            };
            // The marker is set only on this start info, not on the current process;
            // EnvironmentVariables takes effect because UseShellExecute is false.
            startInfo.EnvironmentVariables[ENVIRONMENT_VARIABLE] = ENVIRONMENT_VALUE;
            return startInfo;
        }

        /// Spustí oddělenou instanci. Před startem povolí oknu potomka zvednout se
        /// nad ostatní okna.
        public bool TryStart(RequestedWindow? window, string subjectId, out string error)
        {
            error = null;
            try
            {
                ProcessStartInfo startInfo = CreateStartInfo(window, subjectId);
                // Activation is granted only after the start info was built, so an invalid request
                // skips it.
                m_allowActivation();
                if (m_startProcess(startInfo))
                {
                    return true;
                }

                // Reached when the start delegate returns false, which for the default means
                // Process.Start returned null.
                error = "Program " + startInfo.FileName + " se nespustil.";
            }
            catch (Exception exc)
            {
                error = "Program mikroKASA nelze spustit odděleně: " + exc.Message;
            }

            return false;
        }

        /// <summary>
        /// Disposing the Process object releases only its handle; the started child keeps running.
        /// </summary>
        private static bool StartProcess(ProcessStartInfo startInfo)
        {
            using (Process process = Process.Start(startInfo))
            {
                return process != null;
            }
        }
    }
}
