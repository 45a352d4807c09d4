namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Stav odpovědi od externího systému.
    /// </summary>
    public enum SendStatus
    {
        /// <summary>
        /// Předání proběhlo správně.
        /// </summary>
        Delivered = 0,

        /// <summary>
        /// Dočasná chyba, vhodné je zkusit pozdější odeslání.
        /// </summary>
        TemporaryError = 1,

        /// <summary>
        /// Závažná chyba, nelze zjištěnou chybu obejít opakovaným posláním.
        /// </summary>
        PermanentError = 2,

        /// <summary>
        /// Externí systém pro pokračování vyžaduje zásah obsluhy.
        /// </summary>
        ActionRequired = 3,
    }

    /// <summary>
    /// Výsledek jednoho pokusu o předání dokladu do EET nebo PrireTrau.
    /// </summary>
    public sealed class SendResult
    {
        private SendResult(SendStatus status, string response, string errorMessage, DeliveryData data, string warning)
        {
            // A blank warning is stored as null, so callers only need to test for null rather than
            // for an empty or whitespace string.
            Warning = string.IsNullOrWhiteSpace(warning) ? null : warning;
            Status = status;
            Response = response;
            ErrorMessage = errorMessage;
            Data = data;
        }

        /// <summary>
        /// Stav výsledku.
        /// </summary>
        public SendStatus Status { get; }

        /// <summary>
        /// Odpověď od externího systému, kterou lze uložit s dokladem.
        /// </summary>
        public string Response { get; }

        /// <summary>
        /// Chybová zpráva uložená s pokusem o předání.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Data s průběhem předání dokladu.
        /// </summary>
        public DeliveryData Data { get; }

        /// <summary>
        /// Nekritické upozornění uložené s úspěšným předáním.
        /// </summary>
        public string Warning { get; }

        /// <summary>
        /// Předání proběhlo správně.
        /// </summary>
        public static SendResult Delivered(string response = null, DeliveryData data = null, string warning = null)
        {
            // Delivered is the only factory that stores a response, and the only result with no
            // error message.
            return new SendResult(SendStatus.Delivered, response, null, data, warning);
        }

        /// <summary>
        /// Dočasná chyba, vhodné je předání zkusit později.
        /// </summary>
        public static SendResult TemporaryError(string errorMessage, DeliveryData data = null, string warning = null)
        {
            // The three error factories never store a response and always have an error message.
            return new SendResult(SendStatus.TemporaryError, null, NormalizeError(errorMessage), data, warning);
        }

        /// <summary>
        /// Závažná chyba, opakování bez opravy příčiny nemá smysl.
        /// </summary>
        public static SendResult PermanentError(string errorMessage, DeliveryData data = null, string warning = null)
        {
            return new SendResult(SendStatus.PermanentError, null, NormalizeError(errorMessage), data, warning);
        }

        /// <summary>
        /// Externí systém čeká na zásah obsluhy.
        /// </summary>
        public static SendResult ActionRequired(string errorMessage, DeliveryData data = null)
        {
            // This result never carries a warning, even a blank one.
            return new SendResult(SendStatus.ActionRequired, null, NormalizeError(errorMessage), data, null);
        }

        private static string NormalizeError(string errorMessage)
        {
            // A null or whitespace message becomes a fixed text, so error results always have a
            // non-empty message.
            return string.IsNullOrWhiteSpace(errorMessage) ? "Neznámá chyba." : errorMessage;
        }
    }
}
