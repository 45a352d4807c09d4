/*
 * Looks up EET signing certificates in the current user's personal certificate store. A thumbprint
 * is normalized first and then searched through CertFinder. An EIC is matched as a substring of
 * the certificate subject.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using WelreNex.Cert;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Úložiště certifikátů Windows pro <see cref="EetCertificateResolver"/>.
    /// </summary>
    public sealed class WindowsEetCertificateStore : IEetCertificateStore
    {
        public static WindowsEetCertificateStore Instance { get; } = new WindowsEetCertificateStore();

        public X509Certificate2 FindByThumbprint(string thumbprint)
        {
            string normalized = EetCertificateResolver.NormalizeThumbprint(thumbprint);
            // A thumbprint that normalizes to null returns no certificate without searching.
            return normalized == null ? null : CertFinder.FindByThumbprint(normalized);
        }

        /// <summary>
        /// Certifikáty, jejichž subject obsahuje EIC (Find by subject name je case-insensitive
        /// podřetězec; FindBySubjectDistinguishedName by požadoval celé DN).
        /// </summary>
        public IReadOnlyList<X509Certificate2> FindByEic(string eic)
        {
            // A blank EIC returns an empty list instead of matching every subject.
            if (string.IsNullOrWhiteSpace(eic))
            {
                return new X509Certificate2[0];
            }
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // OpenExistingOnly does not create a missing store; the Open call throws instead.
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly is false, so expired and not-yet-valid certificates are returned as
                // well.
                return store.Certificates
                    .Find(X509FindType.FindBySubjectName, eic.Trim(), false)
                    .Cast<X509Certificate2>()
                    .ToList();
            }
            finally
            {
                // The store is closed on every path, including when Open or Find throws.
                store.Close();
            }
        }
    }
}
