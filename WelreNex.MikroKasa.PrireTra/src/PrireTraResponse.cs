using WelreNex.MikroKasa.PrireTra.Api;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>Odpověď z prireTra převedená na rovinu výsledku, se kterou pracuje odesílatel.</summary>
    public class PrireTraResponse
    {
        /// <summary>Null tehdy, když požadavek neproběhl vůbec (není dostupný server, vypršel časový limit, zrušení).</summary>
        public int? StatusCode { get; set; }

        public string Body { get; set; }

        public ProblemDetails Problem { get; set; }

        /// <summary>Popis selhání, když se odpověď serveru nepodařilo přečíst.</summary>
        public string FailureText { get; set; }

        public bool IsCanceled { get; set; }

        public bool IsTimeout { get; set; }

        public bool IsSuccess
        {
            // Only 2xx counts as success. A missing status is never success.
            get { return StatusCode != null && StatusCode.Value >= 200 && StatusCode.Value < 300; }
        }
    }

    public sealed class PrireTraResponse<T> : PrireTraResponse where T : class
    {
        public T Value { get; set; }

        public string ParseError { get; set; }
    }
}
