using System.Net.Http;
using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Výsledek jednoho volání prireTra API: HTTP stav, tělo odpovědi, naparsovaná chyba
    /// (<see cref="Problem"/>) a popis síťové chyby (<see cref="FailureText"/>).
    /// </summary>
    public class PrireTraResponse
    {
        /// <summary>HTTP stav odpovědi, <c>null</c>, pokud server nebyl vůbec dosažen.</summary>
        public int? StatusCode { get; set; }

        /// <summary>Tělo odpovědi, <c>null</c>, pokud server nebyl dosažen.</summary>
        public string Body { get; set; }

        /// <summary>Naparsovaný popis problému (ProblemDetails).</summary>
        public ProblemDetails Problem { get; set; }

        /// <summary>Text chyby, pokud volání selhalo mimo HTTP.</summary>
        public string FailureText { get; set; }

        /// <summary>Volání bylo zrušeno.</summary>
        public bool IsCanceled { get; set; }

        /// <summary>Volání vypršelo.</summary>
        public bool IsTimeout { get; set; }

        /// <summary>Úspěch (StatusCode 200–299).</summary>
        public bool IsSuccess { get { return StatusCode >= 200 && StatusCode < 300; } }
    }

    /// <summary>Odpověď s datovým typem.</summary>
    public sealed class PrireTraResponse<T> : PrireTraResponse where T : class
    {
        /// <summary>Naparsovaná hodnota odpovědi, jinak <c>null</c> (viz <see cref="ParseError"/>).</summary>
        public T Value { get; set; }

        /// <summary>Chyba deserializace (neplatný JSON nebo nesoulad s datovým typem), jinak <c>null</c>.</summary>
        public string ParseError { get; set; }
    }
}
