using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Zápis výsledku vystavení paragonu do souboru ve formátu INI pro další programy.
    /// </summary>
    /// <remarks>
    /// Formát je jednoduchý text <c>klíč=hodnota</c> rozdělený do sekcí.
    /// </remarks>
    public static class ReceiptResultWriter
    {
        /// <summary>
        /// Sekce se samotným výsledkem vystavení.
        /// </summary>
        public const String RESULT_SECTION = "Vysledek";

        public const String STATUS_KEY = "Stav";
        public const String CODE_KEY = "Kod";
        public const String ERROR_KEY = "Chyba";
        public const String WARNING_KEY = "Upozorneni";
        public const String SUBJECT_KEY = "Subjekt";
        /// <summary>Vnější identifikátor z <see cref="ReceiptRequest.ExternalId"/>.</summary>
        public const String EXTERNAL_ID_KEY = "Id";
        public const String RECEIPT_ID_KEY = "ReceiptId";
        public const String NUMBER_KEY = "Cislo";
        public const String TIME_KEY = "Cas";
        public const String TOTAL_KEY = "Celkem";
        public const String PAYMENT_KEY = "Platba";

        // Sekce s odeslánou účtenkou u jednotlivých cílů.

        public const String RESPONSE_KEY = "Odpoved";

        // Záznam eKasy, sekce [EET].

        public const String POK_KEY = "POK";
        public const String RECEIVED_KEY = "Prijato";
        public const String ENVIRONMENT_KEY = "Prostredi";
        public const String TEST_KEY = "Test";
        public const String VERIFICATION_KEY = "Overeni";
        public const String EET_WARNING_KEY = "Varovani";
        public const String ERROR_CODE_KEY = "KodChyby";
        public const String TRANSACTION_ID_KEY = "TransactionId";

        public const String DRAFT_ID_KEY = "IdPolotovaru";
        public const String ATTEMPTS_KEY = "Pokusy";
        public const String LAST_ATTEMPT_KEY = "PosledniPokus";
        public const String OVERDUE_KEY = "Stara";
        public const String REASON_KEY = "Duvod";

        // [Vysledek] u výpisu nevyřízených paragonů.

        public const String MATCH_COUNT_KEY = "Pocet";
        public const String UNSENT_KEY = "Neodeslano";
        public const String TO_RESOLVE_KEY = "KVyreseni";
        public const String PENDING_KEY = "Ceka";
        public const String ACTION_REQUIRED_KEY = "VyzadujeZasah";
        public const String FAILED_KEY = "Odmitnuto";
        public const String OVERDUE_COUNT_KEY = "Starych";
        public const String OLDEST_KEY = "NejstarsiCas";


        // Sekce [SubjektN] u výpisu nevyřízených paragonů, je jich tolik, kolik subjektů nějaký mají

        public const String SUBJECT_SECTION_PREFIX = "Subjekt";

        // Sekce [SubjektN] u výpisu nevyřízených paragonů

        public const String SUBJECT_ID_KEY = "Id";
        public const String SUBJECT_NAME_KEY = "Nazev";
        public const String TAX_ID_KEY = "DIC";
        public const String EIC_KEY = "EIC";

        /// <summary>
        /// Formát data a času v ISO 8601 s posunem od UTC.
        /// </summary>
        public const String RECEIVED_FORMAT = "yyyy-MM-ddTHH:mm:sszzz";

        // Oddělovač více chyb nebo upozornění v jedné hodnotě.
        public const String ERROR_SEPARATOR = " | ";

        /// <summary>
        /// Formát času se sekundami do textu a zpět.
        /// </summary>
        public const String TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Kódová stránka 852; znaky, které se do ní nevejdou, nahradí otazníkem.
        /// </summary>
        private static readonly Encoding s_cp852Encoding = Encoding.GetEncoding( 852, new EncoderReplacementFallback( "?" ), DecoderFallback.ReplacementFallback );

        /// <summary>
        /// Znaky, které se do cp852 nevejdou, ale dají se nahradit čitelně, podle <see cref="s_cp852Encoding"/>.
        /// </summary>
        private static readonly IReadOnlyDictionary<Char, String> s_cp852Replacements = new Dictionary<Char, String>
                                                                                        {
                                                                                            [ '„' ] = "\"", [ '“' ] = "\"", [ '”' ] = "\"",
                                                                                            [ '‚' ] = "'", [ '‘' ] = "'", [ '’' ] = "'",
                                                                                            [ '–' ] = "-", [ '—' ] = "-",
                                                                                            [ '…' ] = "...",
                                                                                            [ '€' ] = "EUR",
                                                                                            [ '\u00A0' ] = " " // pevná mezera
                                                                                        };

        /// <summary>
        /// Název stavu pro soubor, stálý i v případě změny názvu výčtu.
        /// </summary>
        public static IReadOnlyDictionary<ReceiptResultStatus, String> StatusNames { get; } = new Dictionary<ReceiptResultStatus, String>
        {
            [ ReceiptResultStatus.Issued ] = "Vystaveno",
            [ ReceiptResultStatus.Prepared ] = "Pripraveno",
            [ ReceiptResultStatus.Cancelled ] = "Zruseno",
            [ ReceiptResultStatus.InvalidInput ] = "ChybnyVstup",
            [ ReceiptResultStatus.IssueFailed ] = "ChybaVystaveni",
            [ ReceiptResultStatus.Rejected ] = "Odmitnuto",
            [ ReceiptResultStatus.Queried ] = "Zjisteno",
            [ ReceiptResultStatus.NotFound ] = "Nenalezeno"
        };

        /// <summary>
        /// Název sekce u cíle odeslání.
        /// </summary>
        public static String GetSectionName( DeliveryTarget target ) => target == DeliveryTarget.PrireTra ? "prireTra" : "EET";

        /// <summary>
        /// Zapíše výsledek tam, kam požadavek směřuje, v kódování které požadavek zvolil.
        /// </summary>
        /// <remarks>
        /// Chyba zápisu nesmí shodit proces poté, kdy byla účtenka už vystavena.
        /// </remarks>
        /// <returns>Důvod, proč se nepodařilo zapsat soubor, nebo <see langword="null"/> při úspěchu či tam, kam požadavek soubor nemířil.</returns>
        public static String? WriteOutput( ReceiptResult result, ReceiptRequest? request )
        {
            if( result == null ){ throw new ArgumentNullException( nameof( result ) ); }

            var path = request?.OutputPath;

            // Bez souboru kam psát, nebo bez složky, do které by šel, není co dělat. Nepsat nic a nehlásit to je úmyslné: soubor nemusel o výsledek žádat.

            if( request == null || path == null || !Directory.Exists( Path.GetDirectoryName( path ) ?? String.Empty ) ){ return null; }

            // Only IO and access errors become a returned message; any other exception still goes
            // up to the caller.
            try
            {
                Write( result, path, request.OutputEncoding, request.ExternalId );

                return null;
            }
            catch( Exception exception ) when( exception is IOException || exception is UnauthorizedAccessException )
            {
                // The message includes the full path so the user can see which location failed.
                return "Výsledek se nepodařilo zapsat do souboru " + path + ". " + exception.Message;
            }
        }

        /// <summary>
        /// Zapíše výsledek vystavení do souboru.
        /// </summary>
        /// <param name="result">Výsledek vystavení.</param>
        /// <param name="path">Cesta k souboru; existující se přepíše.</param>
        public static void Write( ReceiptResult result, String path, FileEncoding encoding, String? externalId = null )
        {
            // The INI text is built first so a failure while building never leaves a half-written
            // file.
            var ini = ToIni( result, externalId );

            if( encoding == FileEncoding.Cp852 )
            {
                // The readable substitutes must be applied before encoding; otherwise the encoder
                // fallback would turn typographic quotes, dashes and the euro sign into "?".
                File.WriteAllText( path, ToCp852Text( ini ), s_cp852Encoding );
            }
            else
            {
                File.WriteAllText( path, ini, encoding.ToEncoding() );
            }
        }

        /// <summary>
        /// Převede text do cp852 tak, aby každý znak měl jedno místo; zbytek se nahradí otazníkem.
        /// </summary>
        public static String ToCp852Text( String text )
        {
            // A null input returns an empty string, never null.
            if( String.IsNullOrEmpty( text ) ){ return text ?? String.Empty; }

            var builder = new StringBuilder( text.Length );

            foreach( var character in text )
            {
                // One character can grow to several, for example "…" becomes "..." and "€" becomes
                // "EUR", so the output can be longer than the input.
                if( s_cp852Replacements.TryGetValue( character, out var replacement ) )
                {
                    builder.Append( replacement );
                }
                else
                {
                    builder.Append( character ); // EncoderReplacementFallback znak, který se do cp852 nevejde, nahradí otazníkem.
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Sestaví text souboru s výsledkem vystavení.
        /// </summary>
        /// <param name="result">Výsledek vystavení.</param>
        /// <param name="externalId">Volitelný vnější identifikátor požadavku.</param>
        public static String ToIni( ReceiptResult result, String? externalId = null )
        {
            if( result == null ){ throw new ArgumentNullException( nameof( result ) ); }

            var text = new StringBuilder();

            text.Append( '[' ).Append( RESULT_SECTION ).Append( ']' ).Append( "\r\n" );

            // The indexer throws KeyNotFoundException for a status that has no entry in
            // StatusNames, so every new enum value needs a name here.
            AppendValue( text, STATUS_KEY, StatusNames[ result.Status ] );
            AppendValue( text, CODE_KEY, result.ExitCode.ToString( CultureInfo.InvariantCulture ) );
            // Each error is sanitised before joining, so a line break inside one error cannot
            // split the value across INI lines.
            AppendValue( text, ERROR_KEY, String.Join( ERROR_SEPARATOR, result.Errors.Select( Sanitize ) ) );
            AppendValue( text, WARNING_KEY, result.Warning );
            AppendValue( text, SUBJECT_KEY, result.SubjectId );
            AppendValue( text, EXTERNAL_ID_KEY, externalId );

            if( result.MatchCount != null )
            {
                AppendValue( text, MATCH_COUNT_KEY, result.MatchCount.Value.ToString( CultureInfo.InvariantCulture ) );
            }

            // A summary of unsent receipts replaces the per-receipt keys and the delivery sections
            // entirely, so the method returns early.
            if( result.UnsentSummary != null )
            {
                AppendUnsent( text, result.UnsentSummary );

                return text.ToString();
            }
            else
            {
                AppendValue( text, RECEIPT_ID_KEY, result.ReceiptId?.ToString( "D" ) );
                AppendValue( text, NUMBER_KEY, result.Number );
                AppendValue( text, TIME_KEY, result.IssuedAt?.ToString( TIME_FORMAT, CultureInfo.InvariantCulture ) );
                // For example 12.5 gives "12.50" and 12.34567 gives "12.3457"; the invariant
                // culture keeps a dot as the separator.
                AppendValue( text, TOTAL_KEY, result.Total?.ToString( "0.00##", CultureInfo.InvariantCulture ) ); // Nejméně dvě a nejvýše čtyři desetinná místa.
                AppendValue( text, PAYMENT_KEY, result.PaymentMethod?.ToString() );
            }

            // Seřazeno podle cíle, aby byl soubor stabilní.

            foreach( var delivery in result.Deliveries.OrderBy( d => d.Target ) )
            {
                text.Append( "\r\n" ).Append( '[' ).Append( GetSectionName( delivery.Target ) ).Append( ']' ).Append( "\r\n" );

                // The delivery status is written as the enum name, unlike the result status, so
                // renaming a DeliveryStatus member changes the file.
                AppendValue( text, STATUS_KEY, delivery.Status.ToString() );
                AppendValue( text, RESPONSE_KEY, delivery.Response );
                AppendValue( text, ERROR_KEY, delivery.Error );

                if( delivery.Target == DeliveryTarget.Eet )
                {
                    AppendEet( text, delivery );
                }

                if( delivery.Target == DeliveryTarget.PrireTra )
                {
                    AppendValue( text, DRAFT_ID_KEY, delivery.DraftId );
                }

                AppendValue( text, ATTEMPTS_KEY, delivery.Attempts?.ToString( CultureInfo.InvariantCulture ) );
                AppendValue( text, LAST_ATTEMPT_KEY, delivery.LastAttemptAt?.ToString( TIME_FORMAT, CultureInfo.InvariantCulture ) );
                AppendValue( text, OVERDUE_KEY, FormatBool( delivery.IsOverdue ) );
                AppendValue( text, REASON_KEY, delivery.Reason );
            }

            return text.ToString();
        }

        /// <summary>
        /// Doplní do výsledku <c>[Vysledek]</c> souhrn a do vlastních sekcí <c>[SubjektN]</c> rozpad nevyřízených paragonů.
        /// </summary>
        private static void AppendUnsent( StringBuilder text, UnsentSummary summary )
        {
            AppendCounts( text, summary.Total );

            var index = 0;

            foreach( var subject in summary.Subjects.Where( s => s.Unsent > 0 ) )
            {
                // The numbering starts at 1 and counts only subjects that have unsent receipts, so
                // the numbers have no gaps but do not match positions in Subjects.
                text.Append( "\r\n" ).Append( '[' ).Append( SUBJECT_SECTION_PREFIX ).Append( ++index ).Append( ']' ).Append( "\r\n" );

                AppendValue( text, SUBJECT_ID_KEY, subject.SubjectId );
                AppendValue( text, SUBJECT_NAME_KEY, subject.SubjectName );
                AppendValue( text, TAX_ID_KEY, subject.TaxIdNumber );
                AppendValue( text, EIC_KEY, subject.Eic );

                AppendCounts( text, subject );
            }
        }

        /// <summary>
        /// Zapíše počty nevyřízených paragonů podle stavu.
        /// </summary>
        private static void AppendCounts( StringBuilder text, UnsentCounts counts )
        {
            AppendValue( text, UNSENT_KEY, counts.Unsent.ToString( CultureInfo.InvariantCulture ) );
            AppendValue( text, TO_RESOLVE_KEY, counts.ToResolve.ToString( CultureInfo.InvariantCulture ) );
            AppendValue( text, PENDING_KEY, counts.Pending.ToString( CultureInfo.InvariantCulture ) );
            AppendValue( text, ACTION_REQUIRED_KEY, counts.ActionRequired.ToString( CultureInfo.InvariantCulture ) );
            AppendValue( text, FAILED_KEY, counts.Failed.ToString( CultureInfo.InvariantCulture ) );
            AppendValue( text, OVERDUE_COUNT_KEY, counts.Overdue.ToString( CultureInfo.InvariantCulture ) );
            AppendValue( text, OLDEST_KEY, counts.OldestIssuedAt?.ToString( TIME_FORMAT, CultureInfo.InvariantCulture ) );
        }

        /// <summary>
        /// Zapíše údaje z eKasy.
        /// </summary>
        private static void AppendEet( StringBuilder text, ReceiptDeliveryResult delivery )
        {
            AppendValue( text, POK_KEY, delivery.Pok );
            // With the offset included, a reader can tell the moment exactly, without knowing the
            // machine's time zone.
            AppendValue( text, RECEIVED_KEY, delivery.ReceivedAt?.ToString( RECEIVED_FORMAT, CultureInfo.InvariantCulture ) );
            // Any value other than Playground is written as "produkce".
            AppendValue( text, ENVIRONMENT_KEY, delivery.Environment != null ? ( delivery.Environment == EetEnvironment.Playground ? "playground" : "produkce" ) : null );
            AppendValue( text, TEST_KEY, FormatBool( delivery.IsTest ) );
            AppendValue( text, VERIFICATION_KEY, FormatBool( delivery.IsVerification ) );
            AppendValue( text, EET_WARNING_KEY, delivery.Warnings );
            AppendValue( text, ERROR_CODE_KEY, delivery.ErrorCode?.ToString( CultureInfo.InvariantCulture ) );
            AppendValue( text, TRANSACTION_ID_KEY, delivery.TransactionId );
        }

        /// <summary>
        /// Logická hodnota česky, nebo <see langword="null"/>, není-li známa.
        /// </summary>
        private static String? FormatBool( Boolean? value ) => value == null ? (String?) null : ( value.Value ? "ano" : "ne" );

        /// <summary>
        /// Zapíše řádek <c>key=value</c>; chybějící hodnota zůstane prázdná.
        /// </summary>
        private static void AppendValue( StringBuilder text, String key, String? value )
        {
            // Every key is always written, even when its value is missing, so the set of lines in
            // a section stays fixed.
            text.Append( key ).Append( '=' ).Append( Sanitize( value ) ).Append( "\r\n" );
        }

        /// <summary>
        /// Odstraní znaky konce řádku, v hodnotě by rozbily INI.
        /// </summary>
        private static String Sanitize( String? value ) => String.IsNullOrEmpty( value ) ? String.Empty : value.Replace( "\r\n", " " ).Replace( '\r', ' ' ).Replace( '\n', ' ' ).Trim();
    }
}
