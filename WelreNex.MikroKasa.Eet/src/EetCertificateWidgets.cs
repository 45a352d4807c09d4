using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>Úložiště certifikátů EET – hledání podle otisku a podle EIC.</summary>
    public interface IEetCertificateStore
    {
        X509Certificate2 FindByThumbprint(string thumbprint);
        IReadOnlyList<X509Certificate2> FindByEic(string eic);
    }

    /// <summary>Odkud pochází certifikát.</summary>
    public enum EetCertificateSource
    {
        /// <summary>Uložený u účtenky.</summary>
        Record = 0,
        /// <summary>Z nastavení.</summary>
        Configuration = 1,
        /// <summary>Nalezený v certifikátním úložišti podle EIC.</summary>
        Eic = 2
    }

    /// <summary>
    /// How usable a certificate is for signing; NotFound is the state when no certificate was
    /// found.
    /// </summary>
    public enum EetCertificateState
    {
        /// <summary>Platný.</summary>
        Valid = 0,
        /// <summary>Platný, ale brzy vyprší.</summary>
        Expiring = 1,
        /// <summary>Platnost vypršela.</summary>
        Expired = 2,
        /// <summary>Ještě není platný.</summary>
        NotYetValid = 3,
        /// <summary>Úložiště nemá k certifikátu privátní klíč.</summary>
        NoPrivateKey = 4,
        /// <summary>Certifikát nebyl nalezen.</summary>
        NotFound = 5
    }
}
