using System;
using System.Collections.Generic;
using WelreNex.EET;
using WelreNex.EET.Logging;
using WelreNex.MikroKasa.Contracts;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.MikroKasa.Eet
{
  /// <summary>
  /// Drží napojení na prostředí a certifikát, místo aby se pro každý doklad stavělo znovu.
  /// </summary>
  /// <remarks>
  /// Cachuje se napojení, ne odpověď.
  /// </remarks>
  public sealed class EetClientCache
  {
    private readonly Func<EetClientOptions, IEetLogger, IEetClient> m_createClient ;
    private readonly object m_lock = new() ;
    private readonly Dictionary<string, IEetClient> m_clients = new( StringComparer.Ordinal ) ;

    public EetClientCache( Func<EetClientOptions, IEetLogger, IEetClient> createClient = null )
    {
      m_createClient = createClient ?? ( ( options, logger ) => EetClientFactory.Create( options, logger ) ) ;
    }

    /// <summary>
    /// Vrátí klient pro dané prostředí a certifikát – případně vytvoří nový.
    /// </summary>
    /// <param name="logKey">Klíč, pod kterým se klient loguje.</param>
    /// <param name="createLogger">
    /// Logger se staví až při vytvoření klienta.
    /// </param>
    public IEetClient Get( EetEnvironment environment, X509Certificate2 certificate, string logKey, Func<IEetLogger> createLogger )
    {
      if (certificate == null)
        throw new ArgumentNullException( nameof( certificate ) ) ;

      // The log key is part of the key, so the same environment and certificate with a different
      // log key get a separate client. Entries are never removed.
      string key = string.Format( "{0}|{1}|{2}", environment, certificate.Thumbprint, logKey ) ;
      // The client and its logger are created while the lock is held. Each key therefore gets
      // exactly one client, but a slow factory blocks every other Get.
      lock (m_lock) {
        if (!m_clients.TryGetValue( key, out IEetClient client )) {
          client = m_createClient( CreateOptions( environment, certificate ),
                                   createLogger?.Invoke() ?? NullEetLogger.Instance ) ;
          m_clients.Add( key, client ) ;
        }

        return client ;
      }
    }

    /// <summary>
    /// Sestaví možnosti klienta – skutečná EET služba na ostrém prostředí, na testovacím playground.
    /// </summary>
    public static EetClientOptions CreateOptions( EetEnvironment environment, X509Certificate2 certificate )
    {
      // Only Playground counts as a test environment. Every other value gets production settings
      // and trust anchors.
      bool testEnvironment = environment == EetEnvironment.Playground ;
      return new EetClientOptions
             {
               IsTestEnvironment = testEnvironment,
               SigningCertificate = certificate,
               ResponseTrustAnchors = testEnvironment ? EetTrustAnchors.Playground() : EetTrustAnchors.Production()
             } ;
    }
  }
}
