using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace WelreNex.MikroKasa.Eet
{
  /// <summary>
  /// Výsledek hledání certifikátu pro podpis ke konkrétní operaci.
  /// </summary>
  public sealed class EetCertificateResolution
  {
    public EetCertificateResolution( X509Certificate2 certificate, EetCertificateSource source )
    {
      // A found result always carries a certificate, so IsFound is true for every result built
      // here.
      Certificate = certificate ?? throw new ArgumentNullException( nameof( certificate ) );
      Source = source;
    }

    /// <summary>
    /// Nenalezen žádný vhodný certifikát – úspěšné nalezení nemá problém (<see cref="Problem"/> je null).
    /// </summary>
    public EetCertificateResolution( string problem )
    {
      // Leaves Certificate null, so IsFound is false.
      Problem = problem;
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// Odkud je certifikát – zda je to ten, který značí doklad.
    /// </summary>
    public EetCertificateSource Source { get; }

    /// <summary>
    /// Srozumitelný důvod, proč certifikát nelze najít. Null při úspěchu.
    /// </summary>
    public string Problem { get; }

    public bool IsFound => Certificate != null;
  }

  /// <summary>
  /// Vybírá certifikát pro podpis EET.
  /// </summary>
  public sealed class EetCertificateResolver
  {
    /// <summary>
    /// Kolik dní dopředu už je certifikát považován za končící (<see cref="EetCertificateState.Expiring"/>).
    /// </summary>
    public const int EXPIRING_DAYS = 30 ;

    private readonly IEetCertificateStore m_store ;
    private readonly Func<DateTime> m_now ;

    public EetCertificateResolver( IEetCertificateStore store = null, Func<DateTime> now = null )
    {
      m_store = store ?? WindowsEetCertificateStore.Instance ;
      m_now = now ?? ( () => DateTime.Now ) ;
    }

    /// <summary>
    /// Najde certifikát pro konkrétní operaci. Pořadí: certifikát účtenky (už vystavené doklady
    /// nesmí ztratit smysluplný podpis) → konfigurace → hledání podle EIC.
    /// </summary>
    public EetCertificateResolution Resolve( string recordThumbprint, string configurationThumbprint, string eic )
    {
      List<string> problems = new() ;
      DateTime now = m_now() ;
      var candidates = new[]
      {
        new { Thumbprint = NormalizeThumbprint( recordThumbprint ), Source = EetCertificateSource.Record, Name = "certifikát účtenky" },
        new { Thumbprint = NormalizeThumbprint( configurationThumbprint ), Source = EetCertificateSource.Configuration, Name = "certifikát z nastavení" }
      };
      // Thumbprints are already upper-case. If the record and the settings name the same
      // certificate, it is tried once and its problem is listed once.
      HashSet<string> checked_ = new( StringComparer.OrdinalIgnoreCase ) ;

      foreach (var candidate in candidates.Where( c => c.Thumbprint != null )) {
        // Stejný thumbprint se podruhé nezkouší.
        if (!checked_.Add( candidate.Thumbprint ))
          continue ;

        // A store read error returns null. Check then reports NotFound, so the problems list gets
        // the read error and "not in store".
        X509Certificate2 certificate = FindSafe( () => m_store.FindByThumbprint( candidate.Thumbprint ), problems ) ;
        EetCertificateState state = Check( certificate, now ) ;
        // An expiring certificate is accepted. The record's certificate wins even when the one in
        // the settings would last longer.
        if (IsUsable( state )) {
          return new EetCertificateResolution( certificate, candidate.Source ) ;
        }

        problems.Add( Capitalize( candidate.Name ) + " (" + candidate.Thumbprint + ") " + DescribeProblem( state, certificate ) ) ;
      }

      if (string.IsNullOrWhiteSpace( eic ))
        problems.Add( "Podle EIC nelze hledat – EIC není zadané." ) ;
      else {
        // After a store read error the search goes on with no candidates, so the "nothing found"
        // message follows the read error.
        IReadOnlyList<X509Certificate2> candidates_ = FindSafe( () => m_store.FindByEic( eic.Trim() ), problems ) ?? new X509Certificate2[ 0 ] ;
        // Among usable certificates, the one that stays valid longest is chosen. OrderByDescending
        // is stable, so ties keep the store's order.
        X509Certificate2 certificate = candidates_.Where( certificate => IsUsable( Check( certificate, now ) ) )
                                                   .OrderByDescending( certificate => certificate.NotAfter )
                                                   .FirstOrDefault() ;
        if (certificate != null)
          return new EetCertificateResolution( certificate, EetCertificateSource.Eic ) ;

        // Tells an empty search apart from a search that found only unusable certificates.
        problems.Add( candidates_.Count == 0
                        ? "Podle EIC " + eic.Trim() + " nebyl v úložišti nalezen žádný certifikát."
                        : "Podle EIC " + eic.Trim() + " nebyl nalezen platný certifikát s privátním klíčem." ) ;
      }

      // Problems are joined in the order tried: record, settings, then EIC.
      return new EetCertificateResolution( "Certifikát pro podpis EET nebyl nalezen. " + string.Join( " ", problems ) ) ;
    }

    /// <summary>
    /// Určí stav certifikátu pro dané datum.
    /// </summary>
    public static EetCertificateState Check( X509Certificate2 certificate, DateTime now )
    {
      if (certificate == null)
        return EetCertificateState.NotFound ;
      // Checks run in this order, so a certificate that is both expired and keyless reports
      // Expired. Exactly at NotAfter it still counts as usable.
      if (now > certificate.NotAfter)
        return EetCertificateState.Expired ;
      if (now < certificate.NotBefore)
        return EetCertificateState.NotYetValid ;
      if (!HasPrivateKey( certificate ))
        return EetCertificateState.NoPrivateKey ;

      // Expiring means at most 30 days remain. Exactly 30 days left is Expiring; 30 days and one
      // minute left is Valid.
      return certificate.NotAfter - now <= TimeSpan.FromDays( EXPIRING_DAYS ) ? EetCertificateState.Expiring : EetCertificateState.Valid ;
    }

    /// <summary>
    /// Ověří certifikát identifikovaný thumbprintem – pro kontrolní dialog.
    /// </summary>
    public EetCertificateState Check( string thumbprint, out X509Certificate2 certificate )
    {
      string normalized = NormalizeThumbprint( thumbprint ) ;
      certificate = null ;
      if (normalized == null)
        return EetCertificateState.NotFound ;

      try {
        certificate = m_store.FindByThumbprint( normalized ) ;
      }
      catch (System.Security.Cryptography.CryptographicException) {
        // In the dialog, a store read error looks the same as a missing certificate.
        certificate = null ;
      }

      return Check( certificate, m_now() ) ;
    }

    /// <summary>
    /// True, je-li certifikát pro EET použitelný – včetně toho, co ještě brzy skončí.
    /// </summary>
    public static bool IsUsable( EetCertificateState state ) =>
        state == EetCertificateState.Valid || state == EetCertificateState.Expiring ;

    /// <summary>
    /// Ze vstupního textu (klidně s mezerami a dvojtečkami) ponechá jen hexadecimální znaky velkými písmeny.
    /// </summary>
    public static string NormalizeThumbprint( string thumbprint )
    {
      if (string.IsNullOrWhiteSpace( thumbprint ))
        return null ;

      // Drops every non-hex character, e.g. "ab:cd 12" becomes "ABCD12". Input with no hex digits
      // at all becomes null.
      string normalized = new( thumbprint.Where( Uri.IsHexDigit ).ToArray() ) ;
      normalized = normalized.ToUpperInvariant() ;
      return normalized.Length == 0 ? null : normalized ;
    }

    /// <summary>
    /// Srozumitelný text stavu – do hlášek i dialogu.
    /// </summary>
    public static string Describe( EetCertificateState state, X509Certificate2 certificate )
    {
      switch (state) {
        case EetCertificateState.Valid:
          return "platný do " + certificate.NotAfter.ToString( "d. M. yyyy" ) ;
        case EetCertificateState.Expiring:
          return "platnost brzy skončí (" + certificate.NotAfter.ToString( "d. M. yyyy" ) + ")" ;
        default:
          // Valid and Expiring must be handled above, because DescribeProblem returns an empty
          // text for them.
          return DescribeProblem( state, certificate ) ;
      }
    }

    /// <summary>
    /// Jméno subjektu certifikátu, je-li dostupné.
    /// </summary>
    public static string GetSubjectName( X509Certificate2 certificate )
    {
      if (certificate == null)
        return null ;

      string name = certificate.GetNameInfo( X509NameType.SimpleName, false ) ;
      // Falls back to the full subject name when there is no simple name.
      return string.IsNullOrEmpty( name ) ? certificate.Subject : name ;
    }

    private static string DescribeProblem( EetCertificateState state, X509Certificate2 certificate )
    {
      switch (state) {
        case EetCertificateState.Expired:
          return "má prošlou platnost (" + certificate.NotAfter.ToString( "d. M. yyyy" ) + ")." ;
        case EetCertificateState.NotYetValid:
          return "ještě neplatí (od " + certificate.NotBefore.ToString( "d. M. yyyy" ) + ")." ;
        case EetCertificateState.NoPrivateKey:
          return "nemá privátní klíč – nelze jím podepisovat." ;
        case EetCertificateState.NotFound:
          return "není v úložišti certifikátů." ;
        default:
          // Resolve calls this only for unusable states, so the empty text is never appended
          // there.
          return "" ;
      }
    }

    /// <summary>
    /// Čtení úložiště nesmí shodit odeslání – chyba se jen připíše mezi problémy.
    /// </summary>
    private static T FindSafe<T>( Func<T> find, ICollection<string> problems ) where T : class
    {
      try {
        return find() ;
      }
      catch (System.Security.Cryptography.CryptographicException ex) {
        // Only CryptographicException is turned into a problem. Other exceptions still propagate
        // to the caller.
        problems.Add( "Úložiště certifikátů nelze přečíst: " + ex.Message ) ;
        return null ;
      }
    }

    private static bool HasPrivateKey( X509Certificate2 certificate )
    {
      try {
        // Any CryptographicException while reading the key counts as "no private key".
        return certificate.HasPrivateKey ;
      }
      catch (System.Security.Cryptography.CryptographicException) {
        return false ;
      }
    }

    private static string Capitalize( string text ) =>
        string.IsNullOrEmpty( text ) ? text : char.ToUpperInvariant( text[ 0 ] ) + text.Substring( 1 ) ;
  }
}
