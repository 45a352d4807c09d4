using System;
using System.Threading.Tasks;

using WelreNex.MikroKasa.PrireTra;

namespace WelreNex.MikroKasa.Services
{

  /// <summary>
  /// Ověření spojení se serverem prireTra (dotaz na seznam účetních polotovarů
  /// s jedním záznamem) zadaným přístupovým klíčem.
  /// </summary>
  public sealed class PrireTraConnectionTester : IPrireTraConnectionTester
  {

    /// <summary>
    /// Called once per test, so every test gets a fresh client; the default factory builds a new
    /// PrireTraClient each time.
    /// </summary>
    private readonly Func<IPrireTraClient> m_createClient;


    /// <param name="createClient">
    /// Továrna klienta; ve výchozím stavu se klient vytvoří až při dotazu.
    /// </param>
    public PrireTraConnectionTester(Func<IPrireTraClient> createClient = null)
    {
      m_createClient = createClient ?? (() => new PrireTraClient());
    }


    public async Task<PrireTraConnectionTestResult> TestAsync(string apiKey)
    {
      // A null, empty or whitespace-only key is rejected before any network call, so no client is
      // created for it.
      if (apiKey == null || apiKey.Trim().Length == 0)
      {
        return new PrireTraConnectionTestResult(false,
          "Zadejte přístupový klíč prireTra.");
      }
      try
      {
        // The client call runs on a pool thread, and ConfigureAwait(true) brings the continuation
        // back to the caller's context, so the UI thread stays responsive and the result can be
        // shown there.
        PrireTraResponse response = await Task.Run(delegate
        {
          return m_createClient().ListDraftsAsync(apiKey.Trim(), 1, System.Threading.CancellationToken.None);
        }).ConfigureAwait(true);
        return Convert(response);
      }
      catch (Exception ex)
      {
        // Any exception, including one thrown while creating the client, becomes a failed result
        // instead of propagating to the window.
        return new PrireTraConnectionTestResult(false,
          "Spojení s prireTra nelze ověřit: " + ex.Message);
      }
    }


    /// <summary>
    /// Převod odpovědi serveru na text pro okno — čitelný, se závěrem, co
    /// (ne)funguje.
    /// </summary>
    public static PrireTraConnectionTestResult Convert(PrireTraResponse response)
    {
      // A missing response or a missing status code means no HTTP answer arrived, so the message
      // points at the internet connection rather than the key.
      if (response == null || !response.StatusCode.HasValue)
      {
        string reason = response?.FailureText ?? "neznámá chyba.";
        return new PrireTraConnectionTestResult(false,
          "Server prireTra neodpověděl: " + reason + System.Environment.NewLine +
          "Zkontrolujte připojení k internetu.");
      }

      int httpStatus = response.StatusCode.Value;
      if (response.IsSuccess)
      {
        return new PrireTraConnectionTestResult(true,
          "Spojení s prireTra je v pořádku – přístupový klíč je platný." +
            System.Environment.NewLine +
          "Účtenky se budou odesílat do firmy v DUELu, ke které klíč patří.");
      }

      // 401 and 403 are reported as a key problem; every other non-success status falls through to
      // the generic server-error text.
      if (httpStatus == 401 || httpStatus == 403)
      {
        return new PrireTraConnectionTestResult(false,
          string.Format(
            "Přístupový klíč prireTra je neplatný nebo nemá oprávnění (HTTP {0}). " +
            "Zkontrolujte klíč vygenerovaný v DUELu.", httpStatus));
      }

      // The problem details are optional; when they are absent, only the status line is shown.
      string problem = response.Problem?.Format();
      return new PrireTraConnectionTestResult(false,
        string.Format("Server prireTra odpověděl chybou (HTTP {0}).", httpStatus) +
        (problem == null ? "" : System.Environment.NewLine + problem));
    }
  }
}
