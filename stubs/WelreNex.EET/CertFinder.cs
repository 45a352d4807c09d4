// Stand-in for the EET client library (certificate lookup): only the members mikroKASA calls.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.Cert
{
    /// <summary>
    /// Hledání certifikátu v osobním úložišti aktuálního uživatele.
    /// </summary>
    public static class CertFinder
    {
        /// <summary>Certifikát s daným otiskem (hexa znaky bez oddělovačů), nebo null.</summary>
        public static X509Certificate2 FindByThumbprint(string thumbprint)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                try
                {
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                }
                catch (CryptographicException)
                {
                    // No personal store yet: nothing can be in it.
                    return null;
                }
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                return found.Count == 0 ? null : found[0];
            }
        }
    }
}
