using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Jediná instance programu na jedno umístění dat: pojmenovaný mutex, který drží běžící
    /// instance, a jméno roury, přes kterou jí další spuštění předá požadavek.
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        private const string NAME_PREFIX = "WelreNex.mikroKASA.";
        private const int ASFW_ANY = -1;

        private readonly string m_mutexName;
        private Mutex m_mutex;
        private bool m_isOwned;

        public SingleInstance(string mutexName)
        {
            m_mutexName = mutexName ?? throw new ArgumentNullException(nameof(mutexName));
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>Jméno mutexu pro umístění dat – každá složka dat má vlastní instanci.</summary>
        public static string GetMutexName(AppDataLocation location)
        {
            return NAME_PREFIX + "Instance." + GetLocationKey(location);
        }

        /// <summary>Jméno roury běžící instance pro umístění dat.</summary>
        public static string GetPipeName(AppDataLocation location)
        {
            return NAME_PREFIX + "Pipe." + GetLocationKey(location);
        }

        /// <summary>
        /// Mutex, podle kterého instalátor pozná běžící program; drží se do uvolnění.
        /// </summary>
        public static IDisposable CreateSetupMutex(string name)
        {
            return new Mutex(false, name);
        }

        /// <summary>
        /// Dovolí jinému procesu (běžící instanci nebo potomkovi) převést své okno do popředí.
        /// </summary>
        public static void AllowActivation()
        {
            AllowSetForegroundWindow(ASFW_ANY);
        }

        /// <summary>Získá mutex; false, když ho drží jiná běžící instance.</summary>
        public bool TryAcquire()
        {
            if (m_isOwned) return true;
            if (m_mutex == null) m_mutex = new Mutex(false, m_mutexName);
            try
            {
                m_isOwned = m_mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing; the mutex now belongs to this instance.
                m_isOwned = true;
            }
            return m_isOwned;
        }

        public void Dispose()
        {
            if (m_mutex == null) return;
            if (m_isOwned) m_mutex.ReleaseMutex();
            m_isOwned = false;
            m_mutex.Dispose();
            m_mutex = null;
        }

        private static string GetLocationKey(AppDataLocation location)
        {
            if (location == null) throw new ArgumentNullException(nameof(location));
            // Mutex and pipe names allow no backslash, so the folder is stood for by its hash.
            string directory = Path.GetFullPath(location.DataDirectory).TrimEnd('\\', '/').ToUpperInvariant();
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(directory));
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}
