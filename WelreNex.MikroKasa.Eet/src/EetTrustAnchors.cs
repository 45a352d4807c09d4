using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Důvěryhodné kořenové certifikáty (trust anchors) pro spojení s EET. Pro testovací
    /// prostředí (playground) jsou přibalené jako prostředky knihovny, pro produkci se žádné
    /// nepředávají.
    /// </summary>
    public static class EetTrustAnchors
    {
        /// <summary>
        /// These must match the manifest resource names exactly. The order is root, then sub.
        /// </summary>
        private static readonly string[] s_playgroundResources =
        {
            "TrustAnchors.playground-root.crt",
            "TrustAnchors.playground-sub.crt",
        };

        /// <summary>Certifikáty testovacího prostředí (playground root, playground sub).</summary>
        public static X509Certificate2Collection Playground()
        {
            X509Certificate2Collection collection = new X509Certificate2Collection();
            foreach (string resourceName in s_playgroundResources)
            {
                // A missing resource throws, so a partial collection is never returned.
                collection.Add(LoadResource(resourceName));
            }
            return collection;
        }

        /// <summary>
        /// Pro produkci prázdná kolekce.
        /// </summary>
        public static X509Certificate2Collection Production()
        {
            // A new empty collection on every call, so a caller adding to it does not affect later
            // calls.
            return new X509Certificate2Collection();
        }

        private static X509Certificate2 LoadResource(string resourceName)
        {
            using (Stream stream = typeof(EetTrustAnchors).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("V knihovně chybí certifikát " + resourceName + ".");
                }
                using (MemoryStream memory = new MemoryStream())
                {
                    // The whole resource is read into memory, and the certificate is built from
                    // that byte array.
                    stream.CopyTo(memory);
                    return new X509Certificate2(memory.ToArray());
                }
            }
        }
    }
}
