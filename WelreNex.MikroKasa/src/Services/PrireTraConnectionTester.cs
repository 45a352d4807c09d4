/*
 * Checks a prireTra access key by making one draft-listing request and turning the outcome into a
 * pass/fail result with a user-facing message. TestAsync rejects a blank key without a request.
 * Otherwise it creates a client through the factory, sends the trimmed key and maps the response
 * with Convert. Any exception from that path becomes a failed result carrying the exception
 * message. Convert separates four cases: no response or status, success, 401/403, and any other
 * HTTP error.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WelreNex.MikroKasa.PrireTra;

namespace WelreNex.MikroKasa.Services
{
   public sealed class PrireTraConnectionTester : IPrireTraConnectionTester
   {
      private readonly Func<IPrireTraClient> m_createClient;

      /// <summary>
      /// Without a factory, each test builds a new PrireTraClient.
      /// </summary>
      public PrireTraConnectionTester(Func<IPrireTraClient> createClient = null)
      {
         m_createClient = createClient ?? (() => new PrireTraClient());
      }

      public async Task<PrireTraConnectionTestResult> TestAsync(string apiKey)
      {
         if (string.IsNullOrWhiteSpace(apiKey))
            return new PrireTraConnectionTestResult(false, "Zadejte přístupový klíč prireTra.");

         try
         {
            // Task.Run moves the client call off the calling thread. ConfigureAwait(true) resumes
            // on the captured context, so the result returns there, for example to a UI thread.
            PrireTraResponse response = await Task.Run(() => m_createClient().ListDraftsAsync(apiKey.Trim(), 1, CancellationToken.None)).ConfigureAwait(true);
            return Convert(response);
         }
         catch (Exception ex)
         {
            return new PrireTraConnectionTestResult(false, "Spojení s prireTra nelze ověřit: " + ex.Message);
         }
      }

      public static PrireTraConnectionTestResult Convert(PrireTraResponse response)
      {
         // A missing response or a missing status code counts as "server did not answer". The
         // response's FailureText is shown when present.
         if (response == null || response.StatusCode == null)
            return new PrireTraConnectionTestResult(false,
               "Server prireTra neodpověděl: " + (response?.FailureText ?? "neznámá chyba.")
               + Environment.NewLine + "Zkontrolujte připojení k internetu.");

         int code = response.StatusCode.Value;
         if (response.IsSuccess)
            return new PrireTraConnectionTestResult(true, "Spojení s prireTra je v pořádku – přístupový klíč je platný."
               + Environment.NewLine + "Účtenky se budou odesílat do firmy v DUELu, ke které klíč patří.");

         // Only 401 and 403 get the invalid-key message. Every other non-success code falls
         // through to the generic error, with the Problem detail appended when it exists.
         if (code == 401 || code == 403)
            return new PrireTraConnectionTestResult(false, string.Format("Přístupový klíč prireTra je neplatný nebo nemá oprávnění (HTTP {0}). Zkontrolujte klíč vygenerovaný v DUELu.", code));

         string detail = response.Problem?.Format();
         return new PrireTraConnectionTestResult(false, string.Format("Server prireTra odpověděl chybou (HTTP {0}).", code)
            + (detail == null ? "" : Environment.NewLine + detail));
      }
   }
}
