using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Kotevní certifikáty pro ověření řetězce certifikátů EET, uložené v knihovně jako prostředky.
    /// </summary>
    public static class EetTrustAnchors
    {
        /// <summary>
        /// Kotevní certifikáty testovacího prostředí (kořenový a podřízený certifikát).
        /// </summary>
        public static X509Certificate2Collection Playground()
        {
            var certificates = new X509Certificate2Collection();
            foreach (var resourceName in s_playgroundResources)
                certificates.Add(LoadResource(resourceName));
            return certificates;
        }

        /// <summary>Produkční prostředí nemá v knihovně žádné kotevní certifikáty.</summary>
        public static X509Certificate2Collection Production()
        {
            // An empty collection is returned, so production chain checks rely on anchors from
            // elsewhere.
            return new X509Certificate2Collection();
        }

        private static X509Certificate2 LoadResource(string resourceName)
        {
            // Resource names include the default namespace prefix of the assembly, so renaming
            // files or namespace breaks the lookup.
            using (var stream = typeof(EetTrustAnchors).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("V knihovně chybí certifikát " + resourceName + ".");
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    // The certificate is read from a byte array because the constructor cannot
                    // take a stream.
                    return new X509Certificate2(memory.ToArray());
                }
            }
        }

        private static readonly string[] s_playgroundResources = { "TrustAnchors.playground-root.crt", "TrustAnchors.playground-sub.crt" };
    }
}
