using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using WelreNex.EET;
using WelreNex.EET.Logging;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Drží EET klienty tak, aby byly znovu použitelné.
    /// </summary>
    public sealed class EetClientCache
    {
        private readonly Func<EetClientOptions, IEetLogger, IEetClient> m_createClient;
        private readonly object m_lock = new object();
        private readonly Dictionary<string, IEetClient> m_clients =
            new Dictionary<string, IEetClient>(StringComparer.Ordinal);

        public EetClientCache(Func<EetClientOptions, IEetLogger, IEetClient> createClient = null)
        {
            m_createClient = createClient ?? ((options, logger) => EetClientFactory.Create(options, logger));
        }

        /// <summary>
        /// Vrátí klienta pro dané prostředí a certifikát. Klient se vytvoří při prvním
        /// požadavku a dál se sdílí.
        /// </summary>
        /// <param name="logKey">
        /// odliší klienty se stejným prostředím a certifikátem.
        /// </param>
        /// <param name="createLogger">vytvoří logger pro nového klienta; bez něj se neloguje.</param>
        public IEetClient Get(EetEnvironment environment, X509Certificate2 certificate, string logKey, Func<IEetLogger> createLogger)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // The key uses the same environment, thumbprint and logKey fields, so the same
            // certificate in another environment, or with another logKey, gets a separate client.
            // A null logKey forms a key of its own.
            var key = $"{environment}|{certificate.Thumbprint}|{logKey}";
            lock (m_lock)
            {
                // Creation happens inside the lock, so concurrent callers with the same key get
                // one shared client. createLogger is also called under the lock, and only when a
                // new client is made.
                if (!m_clients.TryGetValue(key, out var client))
                {
                    client = m_createClient(CreateOptions(environment, certificate), createLogger?.Invoke() ?? NullEetLogger.Instance);
                    // Clients are never removed or disposed; the cache grows with every new key
                    // for the cache's lifetime.
                    m_clients.Add(key, client);
                }

                return client;
            }
        }

        public static EetClientOptions CreateOptions(EetEnvironment environment, X509Certificate2 certificate)
        {
            // Every environment other than Playground is treated as production, both for the test
            // flag and for the trust anchors.
            var isTest = environment == EetEnvironment.Playground;
            return new EetClientOptions
            {
                IsTestEnvironment = isTest,
                SigningCertificate = certificate,
                // kořenové certifikáty pro ověření podpisu odpovědí od FÚ
                ResponseTrustAnchors = isTest ? EetTrustAnchors.Playground() : EetTrustAnchors.Production()
            };
        }
    }
}
