using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Zdroj, ze kterého byl certifikát použitý k odeslání nalezen.
    /// </summary>
    public enum EetCertificateSource
    {
        Record,
        Configuration,
        Eic,
    }

    /// <summary>
    /// Stav certifikátu (platnost, soukromý klíč).
    /// </summary>
    public enum EetCertificateState
    {
        Valid,
        Expiring,
        Expired,
        NotYetValid,
        /// <summary>
        /// A certificate without a private key can be found but cannot sign a message.
        /// </summary>
        NoPrivateKey,
        NotFound,
    }

    /// <summary>
    /// Hledání certifikátu pro podepisování EET zpráv (viz <see cref="WindowsEetCertificateStore"/>).
    /// </summary>
    public interface IEetCertificateStore
    {
        /// <summary>Certifikát podle otisku, nebo null.</summary>
        X509Certificate2 FindByThumbprint(string thumbprint);

        /// <summary>Certifikáty, jejichž subject obsahuje EIC.</summary>
        IReadOnlyList<X509Certificate2> FindByEic(string eic);
    }
}
