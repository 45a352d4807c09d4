namespace WelreNex.MikroKasa.Services
{
    /// <summary>Souhrn změny stavu neodeslaných záznamů kanálu.</summary>
    public sealed class DeliveryChangeResult
    {
        /// <summary>
        /// Error is null unless the whole operation failed. Changed and Skipped count the records
        /// that were and were not changed.
        /// </summary>
        public DeliveryChangeResult(int changed, int skipped, string error = null)
        {
            Changed = changed;
            Skipped = skipped;
            Error = error;
        }

        /// <summary>Počet záznamů, kterým se stav skutečně změnil.</summary>
        public int Changed { get; }

        /// <summary>Počet vybraných záznamů, které nebylo možné změnit.</summary>
        public int Skipped { get; }

        /// <summary>Chyba celé operace, nebo null.</summary>
        public string Error { get; }
    }
}
