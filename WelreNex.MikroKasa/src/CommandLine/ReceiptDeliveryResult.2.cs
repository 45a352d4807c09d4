using System;
using System.Linq;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Stav odesílání paragonu do jednoho cíle, který CLI zapisuje do výsledku.
    /// </summary>
    public sealed class ReceiptDeliveryResult
    {
        public ReceiptDeliveryResult( DeliveryTarget target, DeliveryStatus status, string? response = null, string? error = null )
        {
            Target = target; Status = status; Response = response; Error = error;
        }

        public DeliveryTarget Target { get; }
        public DeliveryStatus Status { get; }
        public string? Response { get; }
        public string? Error { get; }

        /// <summary>
        /// POK potvrzené EET. Plní se jen u EET; pro prireTra nemá smysl.
        /// </summary>
        public string? Pok { get; set; }

        /// <summary>
        /// Kdy eKasa potvrdila příjem; <see langword="null"/>, když ho nepotvrdila, a u prireTra.
        /// </summary>
        public DateTimeOffset? ReceivedAt { get; set; }

        /// <summary>
        /// Prostředí, na které to směřovalo; <see langword="null"/> u prireTra.
        /// </summary>
        public EetEnvironment? Environment { get; set; }

        /// <summary>
        /// Testovací provoz zopakovaný v eKase. <see langword="null"/> u prireTra a tam, kde se nezjistí.
        /// </summary>
        public bool? IsTest { get; set; }

        /// <summary>
        /// Ověřovací režim. <see langword="null"/> u prireTra, aby se to nezaměnilo za "ne".
        /// </summary>
        public bool? IsVerification { get; set; }

        /// <summary>
        /// Upozornění eKasy k účtence, sloučená do jednoho textu oddělovačem
        /// <see cref="ReceiptResultWriter.ERROR_SEPARATOR"/>. <see langword="null"/> u prireTra.
        /// </summary>
        public string? Warnings { get; set; }

        /// <summary>
        /// Číselný kód chyby z odpovědi eKasy. <see langword="null"/> u prireTra a tam, kde nepřišel.
        /// </summary>
        public int? ErrorCode { get; set; }

        /// <summary>
        /// Globální identifikátor transakce z eKasy. <see langword="null"/> u prireTra.
        /// </summary>
        public string? TransactionId { get; set; }
      
        /// <summary>
        /// Identifikátor polotovaru prireTra. <see langword="null"/> u EET.
        /// </summary>
        public string? DraftId { get; set; }

        /// <summary>
        /// Počet pokusů o odeslání.
        /// </summary>
        public int? Attempts { get; set; } 

        /// <summary>
        /// Kdy proběhl poslední pokus o odeslání; <see langword="null"/>, dokud vůbec neproběhl.
        /// </summary>
        public DateTime? LastAttemptAt { get; set; }

        /// <summary>
        /// Zda nevyřízený paragon čeká déle, než určil volající. <see langword="null"/> u doručeného a vyřazeného paragonu.
        /// </summary>
        public bool? IsOverdue { get; set; }

        /// <summary>
        /// Proč je paragon nevyřízený nebo vyřazený, česky pro člověka; <see langword="null"/>, když je doručen.
        /// </summary>
        public string? Reason { get; set; }

        /// <summary>
        /// Sestaví výsledek z uloženého záznamu.
        /// </summary>
        /// <param name="record">Záznam z outboxu.</param>
        /// <param name="overdueAge">Je-li uvedené, označí paragony nevyřízené déle než tento věk jako <see cref="IsOverdue"/>.</param>
        /// <param name="now">Vztažný čas pro <paramref name="overdueAge"/>; bez uvedení je to okamžik volání.</param>
        public static ReceiptDeliveryResult From( DeliveryRecord record, TimeSpan? overdueAge = null, DateTime? now = null )
        {
            if( record == null ){ throw new ArgumentNullException( nameof( record ) ); }

            var result = new ReceiptDeliveryResult( record.Target, record.Status, record.Response, record.LastError )
                         {
                             Attempts = record.Attempts
                         };

            // A dismissed record gets a reason but no overdue flag, so IsOverdue stays null as the
            // property promises.
            if( record.Status == DeliveryStatus.Dismissed )
            {
                result.Reason = DeliveryReason.Describe( record );
            }
            else if( record.Status != DeliveryStatus.Delivered ) // U doručeného není co vysvětlovat.
            {
                // Only unresolved records get an overdue flag; if overdueAge is missing it is
                // false, not null. Example: created at 08:00, now 10:00 the next day, age one day
                // gives true, because 26 h >= 24 h.
                result.IsOverdue = overdueAge.HasValue && ( now ?? DateTime.Now ) - record.CreatedAt >= overdueAge.Value;
                // The age goes into the text only when the record really is overdue, so a fresh
                // pending receipt gets no sentence about long waiting.
                result.Reason = DeliveryReason.Describe( record, result.IsOverdue == true ? overdueAge : null );
            }

            // Data is checked against each target type separately; if it is neither, all
            // target-specific fields stay null and only the common fields are written.
            if( record.Data is EetDeliveryData eet )
            { 
                // The newest attempt wins, whatever the list order; an empty or missing list
                // leaves LastAttemptAt null instead of making Max throw.
                result.LastAttemptAt = eet.Attempts != null && eet.Attempts.Count > 0 ? ToLocal( eet.Attempts.Max( attempt => attempt.SentAt ) ) : (DateTime?) null;
                result.Pok = eet.Pok;
                result.ReceivedAt = eet.ReceivedAt;
                result.Environment = eet.Environment;
                result.IsTest = eet.IsTest;
                result.IsVerification = eet.IsVerification;
                // An empty warning list becomes null, not an empty string, so the file shows the
                // key with no value.
                result.Warnings = eet.Warnings == null || eet.Warnings.Count == 0 ? null : string.Join( ReceiptResultWriter.ERROR_SEPARATOR, eet.Warnings.Select( warning => warning.ToString() ) );
                result.ErrorCode = eet.ErrorCode;
                result.TransactionId = eet.GlobalTransactionId;
            }

            if( record.Data is PrireTraDeliveryData prireTra )
            {
                result.LastAttemptAt = prireTra.Attempts != null && prireTra.Attempts.Count > 0 ? ToLocal( prireTra.Attempts.Max( attempt => attempt.SentAt ) ) : (DateTime?) null;
                // Format "D" gives the hyphenated form with no braces, the same as ReceiptId in
                // the result section.
                result.DraftId = prireTra.DraftId?.ToString( "D" );
            }

            return result;
        }

        /// <summary>
        /// Only UTC values are converted; Local and Unspecified values are taken as local time
        /// already, so an Unspecified UTC value would be written shifted.
        /// </summary>
        private static DateTime ToLocal( DateTime time ) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}
