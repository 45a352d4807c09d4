using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.MikroKasa.Eet
{
    /// <summary>
    /// Výsledek hledání certifikátu pro podpis EET.
    /// </summary>
    public sealed class EetCertificateResolution
    {
        public EetCertificateResolution(X509Certificate2 certificate, EetCertificateSource source)
        {
            Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
            Source = source;
        }

        public EetCertificateResolution(string problem)
        {
            Problem = problem;
        }

        /// <summary>
        /// Nalezený certifikát nebo <c>null</c>, pokud se nepodařilo najít nic použitelného.
        /// </summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// Kde byl certifikát nalezen.
        /// </summary>
        public EetCertificateSource Source { get; }

        /// <summary>
        /// Vysvětlení, proč se nepodařilo najít certifikát, nebo <c>null</c>, pokud ho máme.
        /// </summary>
        public string Problem { get; }

        public bool IsFound => Certificate != null;
    }

    /// <summary>
    /// Najde a posoudí certifikát pro podpis EET v úložišti certifikátů Windows.
    /// </summary>
    public sealed class EetCertificateResolver
    {
        /// <summary>
        /// Kolik dní před koncem platnosti se certifikát hlásí jako brzy končící.
        /// </summary>
        public const int EXPIRING_DAYS = 30;

        private readonly IEetCertificateStore m_store;
        private readonly Func<DateTime> m_now;

        public EetCertificateResolver(IEetCertificateStore store = null, Func<DateTime> now = null)
        {
            m_store = store ?? WindowsEetCertificateStore.Instance;
            m_now = now ?? (() => DateTime.Now);
        }

        /// <summary>
        /// Najde nejlepší certifikát pro podpis účtenky s daným EIC.
        /// </summary>
        /// <param name="recordThumbprint">
        /// otisk, který pokladna ukládá k účtence vystavené tímto certifikátem.
        /// </param>
        /// <param name="configurationThumbprint">
        /// otisk nastavený v konfiguraci zařízení.
        /// </param>
        /// <param name="eic">
        /// EIC provozovny; certifikát se dohledá ze všech nainstalovaných podle něj.
        /// </param>
        /// <remarks>
        /// Chyby při čtení úložiště certifikátů nevyhazuje, přidá je k důvodům.
        /// Pokud nic nenajde, vrátí <see cref="EetCertificateResolution.IsFound"/> nesplněno a důvod.
        /// </remarks>
        public EetCertificateResolution Resolve(string recordThumbprint, string configurationThumbprint, string eic)
        {
            var problems = new List<string>();
            var now = m_now();

            // Po řadě podle zdrojů. Prošlý certifikát v prvním místě neukončuje hledání:
            // je lepší vysvětlit problém a přesto něco nabídnout, než tvrdit, že není nic.
            var candidates = new[]
            {
                (Thumbprint: NormalizeThumbprint(recordThumbprint), Source: EetCertificateSource.Record, Name: "certifikát účtenky"),
                (Thumbprint: NormalizeThumbprint(configurationThumbprint), Source: EetCertificateSource.Configuration, Name: "certifikát z nastavení")
            };

            var alreadyChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates.Where(c => c.Thumbprint != null))
            {
                // If the receipt and the settings give the same thumbprint, the second is skipped,
                // so the same certificate is not looked up twice or reported twice.
                if (!alreadyChecked.Add(candidate.Thumbprint))
                    continue;

                // A store read failure is recorded as a problem and becomes a null certificate, so
                // Check reports NotFound instead of throwing.
                var certificate = FindSafe(() => m_store.FindByThumbprint(candidate.Thumbprint), problems);
                var state = Check(certificate, now);
                if (IsUsable(state))
                    return new EetCertificateResolution(certificate, candidate.Source);

                // Tohle je pro prodavače nejcennější informace: „máte certifikát, ale prošlý",
                // a ne tajemné „nenalezen".
                problems.Add($"{Capitalize(candidate.Name)} ({candidate.Thumbprint}) {DescribeProblem(state, certificate)}");
            }

            if (string.IsNullOrWhiteSpace(eic))
            {
                problems.Add("Podle EIC nelze hledat – EIC není zadané.");
            }
            else
            {
                // FindSafe returns null when the store can't be read, so the result falls back to
                // an empty array and the count check below still works.
                var byEic = FindSafe(() => m_store.FindByEic(eic.Trim()), problems) ?? Array.Empty<X509Certificate2>();
                // vezme se ten s nejpozdějším koncem platnosti, tedy ten nejpravděpodobněji aktuální
                var certificate = byEic.Where(c => IsUsable(Check(c, now))).OrderByDescending(c => c.NotAfter).FirstOrDefault();
                if (certificate != null)
                    return new EetCertificateResolution(certificate, EetCertificateSource.Eic);

                // An empty store result and a store with only unusable certificates get different
                // messages. After a store read error the count is zero, so the "none found"
                // message follows the read error.
                problems.Add(byEic.Count == 0
                    ? $"Podle EIC {eic.Trim()} nebyl v úložišti nalezen žádný certifikát."
                    : $"Podle EIC {eic.Trim()} nebyl nalezen platný certifikát s privátním klíčem.");
            }

            // Problems are joined with single spaces into one sentence chain, so each entry must
            // be a full sentence with its own full stop.
            return new EetCertificateResolution(
                "Certifikát pro podpis EET nebyl nalezen. " + string.Join(" ", problems));
        }

        /// <summary>
        /// Posoudí, co s daným certifikátem je.
        /// </summary>
        public static EetCertificateState Check(X509Certificate2 certificate, DateTime now)
        {
            // The order of tests decides the reported state. Expiry is checked before the private
            // key, so an expired certificate without a key is reported as Expired.
            if (certificate == null)
                return EetCertificateState.NotFound;

            if (now > certificate.NotAfter)
                return EetCertificateState.Expired;

            if (now < certificate.NotBefore)
                return EetCertificateState.NotYetValid;

            if (!HasPrivateKey(certificate))
                return EetCertificateState.NoPrivateKey;

            // Expiring is still usable. It applies when 30 days or less remain; for example,
            // NotAfter in 30 days 0 hours → Expiring, in 31 days → Valid.
            return certificate.NotAfter - now <= TimeSpan.FromDays(EXPIRING_DAYS)
                ? EetCertificateState.Expiring
                : EetCertificateState.Valid;
        }

        /// <summary>
        /// Posoudí certifikát s daným otiskem.
        /// </summary>
        public EetCertificateState Check(string thumbprint, out X509Certificate2 certificate)
        {
            // The certificate out value is null on every early return, including a blank or
            // non-hex thumbprint.
            var normalized = NormalizeThumbprint(thumbprint);
            certificate = null;
            if (normalized == null)
                return EetCertificateState.NotFound;

            // Unlike Resolve, a store read error is not explained here; it simply turns into
            // NotFound.
            try
            {
                certificate = m_store.FindByThumbprint(normalized);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                certificate = null;
            }

            return Check(certificate, m_now());
        }

        public static bool IsUsable(EetCertificateState state)
        {
            // Expiring counts as usable so signing continues until the real end of validity; only
            // the description warns.
            return state == EetCertificateState.Valid || state == EetCertificateState.Expiring;
        }

        /// <summary>
        /// Z otisku udělá holá hexa znaky – uživatel v něm může mít mezery a pomlčky.
        /// </summary>
        public static string NormalizeThumbprint(string thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint))
                return null;

            // All non-hex characters are dropped, not just spaces and dashes, and the result is
            // upper-cased, so "ab cd-12" becomes "ABCD12". Input with no hex digits at all gives
            // null.
            var normalized = new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            return normalized.Length == 0 ? null : normalized;
        }

        /// <summary>
        /// Česky popíše stav certifikátu pro chybové hlášky a diagnostiku.
        /// </summary>
        public static string Describe(EetCertificateState state, X509Certificate2 certificate)
        {
            switch (state)
            {
                case EetCertificateState.Valid:
                    // Valid and Expiring are handled here because DescribeProblem returns an empty
                    // string for them.
                    return $"platný do {certificate.NotAfter:d. M. yyyy}";
                case EetCertificateState.Expiring:
                    return $"platnost brzy skončí ({certificate.NotAfter:d. M. yyyy})";
                default:
                    return DescribeProblem(state, certificate);
            }
        }

        /// <summary>
        /// Vrátí jednoduché jméno subjektu certifikátu, případně celý subjekt.
        /// </summary>
        public static string GetSubjectName(X509Certificate2 certificate)
        {
            if (certificate == null)
                return null;

            var simpleName = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(simpleName) ? certificate.Subject : simpleName;
        }

        /// <summary>
        /// The texts are sentence endings meant to follow "&lt;Name&gt; (&lt;thumbprint&gt;)". For
        /// NotFound the certificate is null, so only branches that don't dereference it may be used
        /// for that state.
        /// </summary>
        private static string DescribeProblem(EetCertificateState state, X509Certificate2 certificate)
        {
            switch (state)
            {
                case EetCertificateState.Expired:
                    return $"má prošlou platnost ({certificate.NotAfter:d. M. yyyy}).";
                case EetCertificateState.NotYetValid:
                    return $"ještě neplatí (od {certificate.NotBefore:d. M. yyyy}).";
                case EetCertificateState.NoPrivateKey:
                    return "nemá privátní klíč – nelze jím podepisovat.";
                case EetCertificateState.NotFound:
                    return "není v úložišti certifikátů.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Only CryptographicException is turned into a problem; any other exception from the store
        /// still propagates out of Resolve.
        /// </summary>
        private static T FindSafe<T>(Func<T> find, ICollection<string> problems) where T : class
        {
            try
            {
                return find();
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                problems.Add("Úložiště certifikátů nelze přečíst: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reading HasPrivateKey can throw a CryptographicException; that case counts as having no
        /// key.
        /// </summary>
        private static bool HasPrivateKey(X509Certificate2 certificate)
        {
            try
            {
                return certificate.HasPrivateKey;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }

        private static string Capitalize(string text)
        {
            // Only the first character is changed; for example, "certifikát účtenky" becomes
            // "Certifikát účtenky".
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
