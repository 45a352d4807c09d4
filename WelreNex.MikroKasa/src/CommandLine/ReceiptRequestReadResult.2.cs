using System.Collections.Generic;
using System.Linq;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Výsledek načtení pokynu <see cref="ReceiptRequest"/> z příkazové řádky a INI souboru
    /// <see cref="ReceiptRequestReader.Read"/>.
    /// </summary>
    public sealed class ReceiptRequestReadResult
    {
        /// <summary>
        /// Request and errors are required. Missing specifiedKeys become an empty list so that
        /// IsQuery can check it without a null test.
        /// </summary>
        public ReceiptRequestReadResult(ReceiptRequest request, IReadOnlyList<string> errors,
            IReadOnlyList<string> specifiedKeys = null)
        {
            Request = request ?? throw new System.ArgumentNullException(nameof(request));
            Errors = errors ?? throw new System.ArgumentNullException(nameof(errors));
            SpecifiedKeys = specifiedKeys ?? new string[0];
        }

        /// <summary>
        /// Klíče hlavičky (<c>Id</c>, <c>Platba</c>, <c>Eet</c>, <c>Dic</c>, <c>Cislo</c>, …), které mají neprázdnou
        /// hodnotu na příkazové řádce nebo v sekci <c>[Uctenka]</c> INI souboru — bez klíčů položek.
        /// </summary>
        public IReadOnlyList<string> SpecifiedKeys { get; }

        /// <summary>
        /// Jde o dotaz (<c>Dotaz</c>) místo tisku účtenky — podle pokynu (<see cref="ReceiptRequest.IsQuery"/>)
        /// nebo podle zadaných klíčů (<see cref="SpecifiedKeys"/>).
        /// </summary>
        public bool IsQuery => Request.IsQuery
                               || SpecifiedKeys.Contains(ReceiptRequestReader.QUERY_KEY,
                                   System.StringComparer.OrdinalIgnoreCase);

        public ReceiptRequest Request { get; }

        /// <summary>
        /// Chyby čtení; je neprázdné, když hodnota na příkazové řádce nebo v INI souboru je neplatná.
        /// </summary>
        public IReadOnlyList<string> Errors { get; }
    }
}
