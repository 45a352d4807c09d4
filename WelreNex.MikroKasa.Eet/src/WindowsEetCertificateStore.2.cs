/*
 * Looks up EET certificates in the current user's personal store, either by normalized thumbprint
 * or by EIC in the subject name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using WelreNex.Cert;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Certifikáty EET ve Windows certifikátním úložišti aktuálního uživatele (Osobní), s vyhledáním podle otisku
    /// nebo podle pole Subject (= EIC).
    /// </summary>
    public sealed class WindowsEetCertificateStore : IEetCertificateStore
    {
        public static WindowsEetCertificateStore Instance { get; } = new WindowsEetCertificateStore();

        public X509Certificate2 FindByThumbprint(string thumbprint)
        {
            var normalized = EetCertificateResolver.NormalizeThumbprint(thumbprint);
            // A thumbprint that normalizes to null returns null without a lookup.
            return normalized == null ? null : CertFinder.FindByThumbprint(normalized);
        }

        public IReadOnlyList<X509Certificate2> FindByEic(string eic)
        {
            if (string.IsNullOrWhiteSpace(eic))
                return new X509Certificate2[0];
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // OpenExistingOnly does not create a missing store; opening it then throws, and
                // the finally block still closes the store.
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly is false, so expired and untrusted certificates are returned too.
                return store.Certificates.Find(X509FindType.FindBySubjectName, eic.Trim(), false).Cast<X509Certificate2>().ToList();
            }
            finally
            {
                store.Close();
            }
        }
    }
}
