/*
 * Starts another process of the same executable with /okno: and /subjekt: arguments, and marks
 * that child through an environment variable set only in its start info. At startup the child
 * calls IsDetachedChild, which reads the marker and clears it. Every external effect comes through
 * a delegate: environment access, process start, executable path, working directory and the
 * activation call. The default constructor wires in the real ones, and the other constructor lets
 * them be replaced. TryStart builds the start info, calls the activation delegate and then starts
 * the process, turning exceptions and a failed start into an error string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WelreNex.MikroKasa.CommandLine;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Oddělené spuštění dalšího procesu mikroKASA z již běžícího: potomek je označen proměnnou
    /// prostředí, takže si udrží vlastní hlavní okno.
    /// </summary>
    public sealed class DetachedStart
    {
        /// <summary>Název proměnné prostředí, která označuje podřízený proces.</summary>
        public const string ENVIRONMENT_VARIABLE = "WELRENEX_MIKROKASA_DETACHED";

        /// <summary>Hodnota, která proces označí jako odděleně spuštěný.</summary>
        public const string ENVIRONMENT_VALUE = "1";

        /// <summary>
        /// Default wiring uses the real process environment, the main module path of the current
        /// process and the current working directory.
        /// </summary>
        public DetachedStart()
            : this(Environment.GetEnvironmentVariable, Environment.SetEnvironmentVariable,
                StartProcess,
                () => Process.GetCurrentProcess().MainModule.FileName,
                () => Environment.CurrentDirectory,
                SingleInstance.AllowActivation)
        {
        }

        public DetachedStart(Func<string, string> getVariable, Action<string, string> setVariable,
            Func<ProcessStartInfo, bool> startProcess, Func<string> getExecutablePath,
            Func<string> getCurrentDirectory, Action allowActivation)
        {
            // Every delegate is required, so a missing one fails here at construction rather than
            // on first use.
            if (getVariable == null) { throw new ArgumentNullException("getVariable"); }
            if (setVariable == null) { throw new ArgumentNullException("setVariable"); }
            if (startProcess == null) { throw new ArgumentNullException("startProcess"); }
            if (getExecutablePath == null) { throw new ArgumentNullException("getExecutablePath"); }
            if (getCurrentDirectory == null) { throw new ArgumentNullException("getCurrentDirectory"); }
            if (allowActivation == null) { throw new ArgumentNullException("allowActivation"); }
            m_getVariable = getVariable;
            m_setVariable = setVariable;
            m_startProcess = startProcess;
            m_getExecutablePath = getExecutablePath;
            m_getCurrentDirectory = getCurrentDirectory;
            m_allowActivation = allowActivation;
        }

        /// <summary>Toto je podřízený proces spuštěný touto třídou.</summary>
        /// <remarks>
        /// Proměnná se po přečtení ihned smaže, aby ji nezdědily další procesy spuštěné z potomka.
        /// </remarks>
        public bool IsDetachedChild()
        {
            string value = m_getVariable(ENVIRONMENT_VARIABLE);
            // When the variable is absent, the method returns false and writes nothing.
            if (value == null) { return false; }
            // The marker is cleared even when its value is not "1". Only the exact value "1" makes
            // this process a detached child.
            m_setVariable(ENVIRONMENT_VARIABLE, null);
            return value == ENVIRONMENT_VALUE;
        }

        /// <summary>Sestaví start info s argumenty dalšího procesu mikroKASA.</summary>
        public ProcessStartInfo CreateStartInfo(RequestedWindow? window, string subjectId)
        {
            List<string> arguments = new List<string>();
            // With both values set, subject "ABC" yields "/okno:<formatted window> /subjekt:ABC".
            // The values are joined with single spaces and inserted without quoting.
            if (window.HasValue) { arguments.Add("/okno:" + OpenRequestReader.Format(window.Value)); }
            if (!string.IsNullOrEmpty(subjectId)) { arguments.Add("/subjekt:" + subjectId); }
            // Neither a window nor a subject means there is nothing to open. TryStart catches this
            // exception and reports it as an error string.
            if (arguments.Count == 0) { throw new ArgumentException("Zadejte okno nebo subjekt.", "subjectId"); }
            string executablePath = m_getExecutablePath();
            ProcessStartInfo start = new ProcessStartInfo(executablePath, string.Join(" ", arguments));
            start.WorkingDirectory = m_getCurrentDirectory();
            // ProcessStartInfo only passes EnvironmentVariables to the child when UseShellExecute
            // is false.
            start.UseShellExecute = false;
            // The marker goes into the start info's environment collection, so the current
            // process's own environment is left unchanged.
            start.EnvironmentVariables[ENVIRONMENT_VARIABLE] = ENVIRONMENT_VALUE;
            return start;
        }

        /// <summary>Spustí potomka; chyba nevyhodí výjimku, její popis se vrátí v error.</summary>
        public bool TryStart(RequestedWindow? window, string subjectId, out string error)
        {
            error = null;
            try
            {
                ProcessStartInfo start = CreateStartInfo(window, subjectId);
                // Runs only after the start info was built successfully, and always before the
                // process is started.
                m_allowActivation();
                if (m_startProcess(start)) { return true; }
                // The start delegate returned false without throwing, so the error names the
                // executable path instead of an exception message.
                error = "Program " + start.FileName + " se nespustil.";
            }
            catch (Exception ex)
            {
                // Catches everything, including the missing-argument exception from
                // CreateStartInfo and failures of Process.Start.
                error = "Program mikroKASA nelze spustit odděleně: " + ex.Message;
            }
            return false;
        }

        private static bool StartProcess(ProcessStartInfo startInfo)
        {
            // Process.Start can return null when no new process was started. The using statement
            // disposes only this Process object; the child keeps running.
            using (Process process = Process.Start(startInfo))
            {
                return process != null;
            }
        }

        private readonly Func<string, string> m_getVariable;
        private readonly Action<string, string> m_setVariable;
        private readonly Func<ProcessStartInfo, bool> m_startProcess;
        private readonly Func<string> m_getExecutablePath;
        private readonly Func<string> m_getCurrentDirectory;
        private readonly Action m_allowActivation;
    }
}
