// Stand-in for the EET client library (data model): only the members mikroKASA calls.
using System;

namespace WelreNex.EET.Models
{
    /// <summary>
    /// Údaje evidované tržby (element <c>Data</c> zprávy EET).
    /// </summary>
    public sealed class Trzba
    {
        public Trzba(string dicPopl, int idProvoz, string idPokl, string poradCis, DateTimeOffset datTrzby, decimal celkTrzba,
            string dicPoverujiciho = null, bool? vicePoplatniku = null, decimal? urcenoCerpZuct = null, decimal? cerpZuct = null)
        {
            DicPopl = dicPopl;
            IdProvoz = idProvoz;
            IdPokl = idPokl;
            PoradCis = poradCis;
            DatTrzby = datTrzby;
            CelkTrzba = celkTrzba;
            DicPoverujiciho = dicPoverujiciho;
            VicePoplatniku = vicePoplatniku;
            UrcenoCerpZuct = urcenoCerpZuct;
            CerpZuct = cerpZuct;
        }

        /// <summary>dic_popl</summary>
        public string DicPopl { get; }

        /// <summary>id_provoz</summary>
        public int IdProvoz { get; }

        /// <summary>id_pokl</summary>
        public string IdPokl { get; }

        /// <summary>porad_cis</summary>
        public string PoradCis { get; }

        /// <summary>dat_trzby</summary>
        public DateTimeOffset DatTrzby { get; }

        /// <summary>celk_trzba</summary>
        public decimal CelkTrzba { get; }

        /// <summary>dic_poverujiciho</summary>
        public string DicPoverujiciho { get; }

        /// <summary>
        /// Pokladnu používá více poplatníků. Zpráva EET takový údaj nemá, neodesílá se.
        /// </summary>
        public bool? VicePoplatniku { get; }

        /// <summary>urceno_cerp_zuct</summary>
        public decimal? UrcenoCerpZuct { get; }

        /// <summary>cerp_zuct</summary>
        public decimal? CerpZuct { get; }
    }
}
