using System;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// České vysvětlení stavu odesílání, které se ukazuje člověku.
    /// </summary>
    /// <remarks>
    /// Příčina v <see cref="DeliveryRecord.LastError"/> je technický text pro protokol; tady se z ní skládá věta podle
    /// stavu odeslání a podle toho, jak dlouho paragon čeká.
    /// </remarks>
    public static class DeliveryReason
    {
        /// <summary>
        /// Formát data a času, po česku.
        /// </summary>
        private const String DATE_TIME_FORMAT = "d. M. yyyy H:mm:ss";

        /// <summary>
        /// Český popis stavu odeslání, nebo <see langword="null"/>, pokud už doručeno je.
        /// </summary>
        /// <param name="record">Záznam odeslání.</param>
        /// <param name="overdueAge">Je-li uvedené, k popisu nevyřízeného záznamu se připojí věta o dlouhém čekání.</param>
        public static String? Describe( DeliveryRecord record, TimeSpan? overdueAge = null )
        {
            if( record == null ){ throw new ArgumentNullException( nameof( record ) ); }

            var error = String.IsNullOrWhiteSpace( record.LastError ) ? null : record.LastError.Trim();

            String text;

            switch( record.Status )
            {
                case DeliveryStatus.Delivered:

                    return null; // U doručeného paragonu není co vysvětlovat.

                case DeliveryStatus.Pending:

                    // A record counts as waiting for its first send only when there have been no
                    // attempts and no stored error; an error with zero attempts is still described
                    // as a temporary error.
                    text = record.Attempts == 0 && error == null ? "Čeká na první odeslání."
                                                                 : WithError( "Dočasná chyba, odeslání se opakuje automaticky", error );

                    break;
                
                case DeliveryStatus.ActionRequired:

                    text = WithError( "Vyžaduje zásah v programu mikroKASA", error );

                    break;

                case DeliveryStatus.Failed:

                    // Only EET data carries an error code; for prireTra, code is null and the text
                    // in parentheses is left out.
                    var code = ( record.Data as EetDeliveryData )?.ErrorCode;
                    var failed = WithError( DeliveryService.GetTargetName( record.Target ) + " účtenku odmítlo" + ( code != null ? $" (kód {code})" : "" ), error );

                    text = failed + " Znovu ji lze odeslat jen v programu (okno Neodeslané účtenky).";

                    break;

                case DeliveryStatus.Dismissed:

                    return DescribeDismissed( record );

                default:

                    throw new ArgumentOutOfRangeException( nameof( record ), record.Status, "Neznámý stav odeslání." );
            }

            // The overdue sentence is added only to the three unresolved states; Delivered and
            // Dismissed return before this point.
            if( overdueAge.HasValue ){ text += " Účtenka čeká déle než " + FormatDays( overdueAge.Value ) + "."; }

            return text;
        }

        private static String DescribeDismissed( DeliveryRecord record )
        {
            var since = "Vyřazeno z odesílání v programu mikroKASA";

            if( record.DismissedAt != null )
            {
                since += " (" + record.DismissedAt.Value.ToString( DATE_TIME_FORMAT, AppCulture.Czech ) + ")";
            }

            var note = String.IsNullOrWhiteSpace( record.DismissNote ) ? null : record.DismissNote.Trim();

            return WithError( since, note );
        }

        /// <summary>
        /// Připojí příčinu ke stavovému textu, s tečkou na konci.
        /// </summary>
        private static String WithError( String text, String? error ) => error == null ? text + "." : text + ": " + error + ( ".!?".IndexOf( error[ error.Length - 1 ] ) >= 0 ? "" : "." );

        /// <summary>
        /// Zaokrouhlený počet dní čekání se správným tvarem slova „den“.
        /// </summary>
        private static String FormatDays( TimeSpan age )
        {
            // Nejméně jeden den.

            var days = Math.Max( 1, (Int32) Math.Round( age.TotalDays ) );

            if( days == 1 ){ return "1 den"; }
            if( days <= 4 ){ return $"{days} dny"; }

            return $"{days} dní";
        }
    }
}
