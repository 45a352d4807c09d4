namespace WelreNex.MikroKasa.CommandLine
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>Výsledek čtení požadavku na účtenku: požadavek a seznam všech chyb vstupu.</summary>
  public sealed class ReceiptRequestReadResult
  {
    public ReceiptRequestReadResult(
      ReceiptRequest request,
      IReadOnlyList<string> errors,
      IReadOnlyList<string> specifiedKeys = null)
    {
      Request = request ?? throw new ArgumentNullException(nameof(request));
      Errors = errors ?? throw new ArgumentNullException(nameof(errors));
      // SpecifiedKeys lets IsQuery see a Dotaz that was given even when its value failed to parse
      // and Request holds no query. The request is then still not treated as a sale.
      SpecifiedKeys = specifiedKeys ?? new string[0];
    }

    /// <summary>Názvy klíčů, které byly zadané (jako parametr nebo v INI souboru účtenky).</summary>
    public IReadOnlyList<string> SpecifiedKeys { get; }

    /// <summary>Požadavek je jen dotaz na odeslání, ne prodej.</summary>
    public bool IsQuery => Request.IsQuery || SpecifiedKeys.Contains(ReceiptRequestReader.QUERY_KEY, StringComparer.OrdinalIgnoreCase);

    public ReceiptRequest Request { get; }

    /// <summary>Seznam všech chyb (parametry, INI soubor, položky, EET, …).</summary>
    public IReadOnlyList<string> Errors { get; }
  }
}
