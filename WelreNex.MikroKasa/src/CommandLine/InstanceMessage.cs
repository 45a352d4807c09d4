/*
 * Converts the messages passed between a first running instance and a later launch to line-based
 * text and back: Activate, Open (a window and/or a subject) and Receipt requests, plus the
 * ReceiptResult reply. Each message is a list of Key=Value lines separated by LF. It starts with
 * Verze, followed by Typ for requests or Stav for replies. ReadValues checks that header, Single
 * reads the second key, and the parsers walk the remaining lines after Skip(2). Writers go through
 * Append and Escape, readers through ReadValues and Unescape, and a null written as an empty value
 * comes back as null. Repeating groups (items, deliveries) are rebuilt by starting a builder on
 * Polozka or Doruceni and applying each following group key to the last one started.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>
    /// Zpráva mezi prvním a dalším spuštěním programu.
    /// Každý řádek má tvar Klíč=Hodnota; v hodnotě se escapují \, CR a LF,
    /// prázdná hodnota znamená chybějící údaj.
    ///
    /// Aktivace:
    /// Verze=8
    /// Typ=Activate
    ///
    /// Požadavek:
    /// Verze=8
    /// Typ=Receipt
    /// Subjekt=100
    /// Rezim=Interactive
    /// RezimTrzby=...
    /// Tisk=...
    /// Vystup=C:\Doklady\prijem.json
    /// VystupKodovani=Utf8
    /// ExterniId=faktura-1
    /// Platba=...
    /// PrireTra=1
    /// Eet=0
    /// EetDic=...           (ostatní klíče EET, i prázdné)
    /// Chyba=...            (může se opakovat)
    /// Polozka=...
    /// Nazev=Služba
    /// Mnozstvi=1
    /// Cena=127
    /// Sazba=...
    /// (další položky se stejným vzorcem)
    ///
    /// Okno nebo subjekt otevře zpráva:
    /// Verze=8
    /// Typ=Open
    /// Okno=...                  (volitelný klíč)
    /// Subjekt=100               (volitelný klíč; aspoň jeden z klíčů Okno a Subjekt je povinný)
    ///
    /// Odpověď:
    /// Verze=8, Stav=..., Chyba=... (může se opakovat), Upozorneni=..., Subjekt=...,
    /// ReceiptId=..., Cislo=..., Cas=čas v ISO 8601, Celkem=143.00, Platba=...,
    /// Doruceni=... (může se opakovat, za ním DoruceniStav, DoruceniOdpoved, DoruceniChyba
    /// a další údaje o odeslání).
    /// </summary>
    public sealed class InstanceMessage
    {
        /// <summary>
        /// Written as the first value of every message and compared as exact invariant text by
        /// ReadValues, so both instances must carry the same number. Unknown keys are rejected
        /// while parsing. Adding or renaming a key therefore needs matching changes in the writer
        /// and the reader. Raising this number makes a mismatched peer fail with the version
        /// message rather than an unknown-key error.
        /// </summary>
        public const int VERSION = 8;
        /// <summary>
        /// The key names below are the literal text on each line and are matched by case-sensitive
        /// switch labels, so changing one changes the wire format.
        /// </summary>
        private const string VERSION_KEY = "Verze";
        private const string TYPE_KEY = "Typ";
        private const string WINDOW_KEY = "Okno";
        private const string SUBJECT_KEY = "Subjekt";
        private const string MODE_KEY = "Rezim";
        private const string REVENUE_TYPE_KEY = "RezimTrzby";
        private const string PRINT_MODE_KEY = "Tisk";
        private const string OUTPUT_KEY = "Vystup";
        private const string OUTPUT_ENCODING_KEY = "VystupKodovani";
        private const string EXTERNAL_ID_KEY = "ExterniId";
        private const string PAYMENT_KEY = "Platba";
        private const string PRIRETRA_KEY = "PrireTra";
        private const string ERROR_KEY = "Chyba";
        /// <summary>
        /// Polozka opens a new item. The Nazev, Mnozstvi, Cena and Sazba lines after it fill that
        /// item until the next Polozka.
        /// </summary>
        private const string ITEM_KEY = "Polozka";
        private const string ITEM_NAME_KEY = "Nazev";
        private const string ITEM_QUANTITY_KEY = "Mnozstvi";
        private const string ITEM_PRICE_KEY = "Cena";
        private const string ITEM_VAT_RATE_KEY = "Sazba";
        private const string STATUS_KEY = "Stav";
        private const string WARNING_KEY = "Upozorneni";
        private const string RECEIPT_ID_KEY = "ReceiptId";
        private const string NUMBER_KEY = "Cislo";
        private const string TIME_KEY = "Cas";
        private const string TOTAL_KEY = "Celkem";
        /// <summary>
        /// Doruceni opens a new delivery group in a reply. The Doruceni* keys that follow belong to
        /// that group until the next Doruceni line.
        /// </summary>
        private const string DELIVERY_KEY = "Doruceni";
        private const string DELIVERY_STATUS_KEY = "DoruceniStav";
        private const string DELIVERY_RESPONSE_KEY = "DoruceniOdpoved";
        private const string DELIVERY_ERROR_KEY = "DoruceniChyba";
        private const string EET_ENABLED_KEY = "Eet";
        private const string EET_TAX_ID_KEY = "EetDic";
        private const string EET_EIC_KEY = "EetEic";
        private const string EET_NUMBER_KEY = "EetCislo";
        private const string EET_UNIT_KEY = "EetProvozovna";
        private const string EET_CASH_REGISTER_KEY = "EetPokladna";
        private const string EET_AMOUNT_KEY = "EetCastka";
        private const string EET_DATE_KEY = "EetDatum";
        private const string EET_CERTIFICATE_KEY = "EetCertifikat";
        private const string EET_ENVIRONMENT_KEY = "EetProstredi";
        private const string EET_VERIFICATION_KEY = "EetOvereni";
        private const string EET_DELEGATING_EIC_KEY = "EetEicPoverujiciho";
        private const string EET_MULTIPLE_TAXPAYERS_KEY = "EetPovereni";
        private const string EET_AMOUNT_FOR_LATER_DRAWING_KEY = "EetUrcenoCerpZuct";
        private const string EET_LATER_DRAWING_AMOUNT_KEY = "EetCerpZuct";
        private const string DELIVERY_POK_KEY = "DoruceniPok";
        private const string DELIVERY_RECEIVED_KEY = "DoruceniPrijato";
        private const string DELIVERY_ENVIRONMENT_KEY = "DoruceniProstredi";
        private const string DELIVERY_TEST_KEY = "DoruceniTest";
        private const string DELIVERY_VERIFICATION_KEY = "DoruceniOvereni";
        private const string DELIVERY_WARNINGS_KEY = "DoruceniVarovani";
        private const string DELIVERY_ERROR_CODE_KEY = "DoruceniKodChyby";
        private const string DELIVERY_TRANSACTION_ID_KEY = "DoruceniTransactionId";
        private const string DELIVERY_DRAFT_ID_KEY = "DoruceniIdPolotovaru";
        private const string DELIVERY_ATTEMPTS_KEY = "DoruceniPokusy";
        private const string DELIVERY_LAST_ATTEMPT_KEY = "DoruceniPosledniPokus";
        private const string DELIVERY_OVERDUE_KEY = "DoruceniStara";
        private const string DELIVERY_REASON_KEY = "DoruceniDuvod";

        /// <summary>
        /// Private, so instances come only from Activate, Open and ForReceipt (Parse also goes
        /// through them), which enforce the rules of each type. Receipt stays null for every type
        /// except Receipt.
        /// </summary>
        private InstanceMessage(
            InstanceMessageType type,
            ReceiptRequestReadResult receipt,
            RequestedWindow? window = null,
            string subjectId = null)
        {
            Type = type;
            Receipt = receipt;
            Window = window;
            SubjectId = subjectId;
        }

        /// <summary>
        /// Decides which keys Serialize writes and which branch Parse takes.
        /// </summary>
        public InstanceMessageType Type { get; }

        /// <summary>
        /// Set only by ForReceipt, which rejects null. Serialize reads Request and Errors from it.
        /// </summary>
        public ReceiptRequestReadResult Receipt { get; }

        /// <summary>Okno k otevření; jinak null.</summary>
        public RequestedWindow? Window { get; }

        /// <summary>
        /// Either null or a non-empty id, because Open turns an empty string into null.
        /// </summary>
        public string SubjectId { get; }

        /// <summary>
        /// Serializes to just the Verze and Typ lines.
        /// </summary>
        public static InstanceMessage Activate() => new InstanceMessage(InstanceMessageType.Activate, null);

        public static InstanceMessage Open(RequestedWindow? window, string subjectId)
        {
            // At least one target is required, and an empty subject counts as missing, so
            // Open(null, "") throws.
            if (window == null && string.IsNullOrEmpty(subjectId))
                throw new ArgumentException("Zadejte okno nebo subjekt.", nameof(subjectId));
            // Normalising an empty subject to null lets Serialize skip the Subjekt line entirely.
            return new InstanceMessage(InstanceMessageType.Open, null, window,
                string.IsNullOrEmpty(subjectId) ? null : subjectId);
        }

        /// <summary>
        /// Wraps a request that has already been read, together with its read errors, which travel
        /// as Chyba lines.
        /// </summary>
        public static InstanceMessage ForReceipt(ReceiptRequestReadResult receipt)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            return new InstanceMessage(InstanceMessageType.Receipt, receipt);
        }

        /// <summary>
        /// Builds the text in a fixed order: Verze, Typ, then the keys of the type, each line
        /// ending in LF. For Receipt every scalar key is written even when its value is null (as
        /// Key=), while Open writes only the keys it has.
        /// </summary>
        public string Serialize()
        {
            StringBuilder text = new StringBuilder();
            // ReadValues expects these two lines first and in this order, and the parsers skip
            // exactly two lines after checking them.
            Append(text, VERSION_KEY, VERSION.ToString(CultureInfo.InvariantCulture));
            Append(text, TYPE_KEY, Type.ToString());
            if (Type == InstanceMessageType.Open)
            {
                // ToString on the nullable enum gives the member name, which ParseOpen reads back
                // with ParseEnum.
                if (Window != null) Append(text, WINDOW_KEY, Window.ToString());
                if (SubjectId != null) Append(text, SUBJECT_KEY, SubjectId);
                return text.ToString();
            }
            // Activate carries no further keys.
            if (Type != InstanceMessageType.Receipt) return text.ToString();

            // Receipt is non-null here, because ForReceipt is the only way to create the Receipt
            // type.
            ReceiptRequest request = Receipt.Request;
            // Subject may be null; it is then written as Subjekt= and read back as null.
            Append(text, SUBJECT_KEY, request.Subject);
            Append(text, MODE_KEY, request.Mode.ToString());
            Append(text, REVENUE_TYPE_KEY, request.RevenueType?.ToString());
            Append(text, PRINT_MODE_KEY, request.PrintMode?.ToString());
            Append(text, OUTPUT_KEY, request.OutputPath);
            Append(text, OUTPUT_ENCODING_KEY, request.OutputEncoding.ToString());
            Append(text, EXTERNAL_ID_KEY, request.ExternalId);
            Append(text, PAYMENT_KEY, request.PaymentMethod?.ToString());
            // Booleans go out as 1, 0, or an empty value for null, which is exactly what ParseBool
            // accepts.
            Append(text, PRIRETRA_KEY, FormatBool(request.PrireTraEnabled));
            EetRequest eet = request.Eet;
            Append(text, EET_ENABLED_KEY, FormatBool(eet.IsEnabled));
            Append(text, EET_TAX_ID_KEY, eet.TaxIdNumber);
            Append(text, EET_EIC_KEY, eet.Eic);
            Append(text, EET_NUMBER_KEY, eet.Number);
            Append(text, EET_UNIT_KEY, eet.UnitId);
            Append(text, EET_CASH_REGISTER_KEY, eet.CashRegisterId);
            Append(text, EET_AMOUNT_KEY, FormatDecimal(eet.Amount));
            // The round-trip format o keeps the DateTime kind (a trailing Z for UTC, an offset for
            // local), which ParseTime restores with RoundtripKind.
            Append(text, EET_DATE_KEY, eet.IssuedAt?.ToString("o", CultureInfo.InvariantCulture));
            Append(text, EET_CERTIFICATE_KEY, eet.CertificateThumbprint);
            Append(text, EET_ENVIRONMENT_KEY, eet.Environment?.ToString());
            Append(text, EET_VERIFICATION_KEY, FormatBool(eet.IsVerification));
            Append(text, EET_DELEGATING_EIC_KEY, eet.DelegatingEic);
            Append(text, EET_MULTIPLE_TAXPAYERS_KEY, FormatBool(eet.IsMultipleTaxpayers));
            Append(text, EET_AMOUNT_FOR_LATER_DRAWING_KEY, FormatDecimal(eet.AmountForLaterDrawing));
            Append(text, EET_LATER_DRAWING_AMOUNT_KEY, FormatDecimal(eet.LaterDrawingAmount));
            // Each error gets its own Chyba line. An empty error is written as Chyba=, and Parse
            // turns it back into an empty string rather than null.
            foreach (string error in Receipt.Errors)
                Append(text, ERROR_KEY, error);
            // Each item starts with its Polozka line so the reader can open a new ItemBuilder
            // before the item's other keys. Example: Polozka=x, Nazev=Služba, Mnozstvi=1,
            // Cena=127, Sazba= gives one item with quantity 1, unit price 127 and VatRate null.
            foreach (ReceiptRequestItem item in request.Items)
            {
                Append(text, ITEM_KEY, item.Source);
                Append(text, ITEM_NAME_KEY, item.Name);
                Append(text, ITEM_QUANTITY_KEY, FormatDecimal(item.Quantity));
                Append(text, ITEM_PRICE_KEY, FormatDecimal(item.UnitPrice));
                Append(text, ITEM_VAT_RATE_KEY, item.VatRate?.ToString());
            }
            return text.ToString();
        }

        /// <summary>
        /// Rebuilds a message from the text Serialize produces. Activate and Open return early. For
        /// Receipt, keys may come in any order and a repeated scalar key overwrites the earlier
        /// value, but item keys apply to the latest Polozka. Any unknown key or malformed value
        /// throws FormatException.
        /// </summary>
        public static InstanceMessage Parse(string text)
        {
            List<KeyValuePair<string, string>> values = ReadValues(text);
            // Single requires Typ to be the second line.
            InstanceMessageType type = ParseEnum<InstanceMessageType>(Single(values, TYPE_KEY), TYPE_KEY);
            if (type == InstanceMessageType.Activate) return Activate();
            if (type == InstanceMessageType.Open) return ParseOpen(values);

            string subject = null;
            // Defaults used when a key is absent entirely: Interactive mode and UTF-8 output. The
            // other fields stay null.
            ReceiptRequestMode mode = ReceiptRequestMode.Interactive;
            RevenueType? revenueType = null;
            PrintMode? printMode = null;
            string outputPath = null;
            FileEncoding outputEncoding = FileEncoding.Utf8;
            string externalId = null;
            bool? prireTraEnabled = null;
            PaymentMethod? paymentMethod = null;
            List<string> errors = new List<string>();
            List<ItemBuilder> items = new List<ItemBuilder>();
            // Filled one property at a time as EET keys arrive; an absent key leaves that property
            // as the EetRequest default.
            EetRequest eet = new EetRequest();

            // The first two lines are Verze and Typ, already checked by ReadValues and Single.
            foreach (KeyValuePair<string, string> value in values.Skip(2))
            {
                string valueText = value.Value;
                switch (value.Key)
                {
                    case SUBJECT_KEY: subject = valueText; break;
                    case MODE_KEY: mode = ParseEnum<ReceiptRequestMode>(valueText, MODE_KEY); break;
                    case REVENUE_TYPE_KEY: revenueType = ParseOptionalEnum<RevenueType>(valueText, REVENUE_TYPE_KEY); break;
                    case PRINT_MODE_KEY: printMode = ParseOptionalEnum<PrintMode>(valueText, PRINT_MODE_KEY); break;
                    case OUTPUT_KEY: outputPath = valueText; break;
                    case OUTPUT_ENCODING_KEY: outputEncoding = ParseEnum<FileEncoding>(valueText, OUTPUT_ENCODING_KEY); break;
                    case EXTERNAL_ID_KEY: externalId = valueText; break;
                    case PAYMENT_KEY: paymentMethod = ParseOptionalEnum<PaymentMethod>(valueText, PAYMENT_KEY); break;
                    case PRIRETRA_KEY: prireTraEnabled = ParseBool(valueText, PRIRETRA_KEY); break;
                    // ReadValues turns an empty value into null, and this maps it back so the
                    // error list holds no null entries.
                    case ERROR_KEY: errors.Add(valueText ?? string.Empty); break;
                    // Starts a new item; the item keys that follow go to it through CurrentItem.
                    case ITEM_KEY: items.Add(new ItemBuilder { Source = valueText }); break;
                    // Throws if an item key appears before any Polozka line.
                    case ITEM_NAME_KEY: CurrentItem(items, value.Key).Name = valueText; break;
                    case ITEM_QUANTITY_KEY: CurrentItem(items, value.Key).Quantity = ParseDecimal(valueText, value.Key); break;
                    case ITEM_PRICE_KEY: CurrentItem(items, value.Key).UnitPrice = ParseDecimal(valueText, value.Key); break;
                    case ITEM_VAT_RATE_KEY: CurrentItem(items, value.Key).VatRate = ParseOptionalEnum<VatRate>(valueText, value.Key); break;
                    case EET_ENABLED_KEY: eet.IsEnabled = ParseBool(valueText, value.Key); break;
                    case EET_TAX_ID_KEY: eet.TaxIdNumber = valueText; break;
                    case EET_EIC_KEY: eet.Eic = valueText; break;
                    case EET_NUMBER_KEY: eet.Number = valueText; break;
                    case EET_UNIT_KEY: eet.UnitId = valueText; break;
                    case EET_CASH_REGISTER_KEY: eet.CashRegisterId = valueText; break;
                    case EET_AMOUNT_KEY: eet.Amount = ParseDecimal(valueText, value.Key); break;
                    // ParseTime would throw on null, so this check keeps an empty EetDatum=
                    // meaning no date.
                    case EET_DATE_KEY: eet.IssuedAt = valueText == null ? (DateTime?)null : ParseTime(valueText); break;
                    case EET_CERTIFICATE_KEY: eet.CertificateThumbprint = valueText; break;
                    case EET_ENVIRONMENT_KEY: eet.Environment = ParseOptionalEnum<EetEnvironment>(valueText, value.Key); break;
                    case EET_VERIFICATION_KEY: eet.IsVerification = ParseBool(valueText, value.Key); break;
                    case EET_DELEGATING_EIC_KEY: eet.DelegatingEic = valueText; break;
                    case EET_MULTIPLE_TAXPAYERS_KEY: eet.IsMultipleTaxpayers = ParseBool(valueText, value.Key); break;
                    case EET_AMOUNT_FOR_LATER_DRAWING_KEY: eet.AmountForLaterDrawing = ParseDecimal(valueText, value.Key); break;
                    case EET_LATER_DRAWING_AMOUNT_KEY: eet.LaterDrawingAmount = ParseDecimal(valueText, value.Key); break;
                    // Any key missing from this switch, including reply-only keys such as Stav,
                    // fails the whole message.
                    default:
                        throw new FormatException("Neznámý klíč zprávy " + value.Key + ".");
                }
            }

            // The request is built in one step after all lines are read, because items and EET
            // fields arrive spread over many lines.
            ReceiptRequest request = new ReceiptRequest(
                subject,
                mode,
                revenueType,
                printMode,
                outputPath,
                outputEncoding,
                items.Select(i => new ReceiptRequestItem(i.Source ?? string.Empty, i.Name,
                    i.Quantity, i.UnitPrice, i.VatRate)).ToList(),
                eet,
                externalId,
                null,
                paymentMethod,
                prireTraEnabled);
            // The errors carried as Chyba lines are handed back inside the read result.
            return ForReceipt(new ReceiptRequestReadResult(request, errors, null));
        }

        /// <summary>
        /// Writes a reply: Verze, then Stav as the second line (the position ParseResult checks),
        /// then errors, then the scalar fields (each written even when null), then one group per
        /// delivery.
        /// </summary>
        public static string SerializeResult(ReceiptResult result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            StringBuilder text = new StringBuilder();
            Append(text, VERSION_KEY, VERSION.ToString(CultureInfo.InvariantCulture));
            Append(text, STATUS_KEY, result.Status.ToString());
            foreach (string error in result.Errors)
                Append(text, ERROR_KEY, error);
            Append(text, WARNING_KEY, result.Warning);
            Append(text, SUBJECT_KEY, result.SubjectId);
            // D is the hyphenated 32-digit layout, the only one ParseGuid accepts.
            Append(text, RECEIPT_ID_KEY, result.ReceiptId?.ToString("D"));
            Append(text, NUMBER_KEY, result.Number);
            Append(text, TIME_KEY, result.IssuedAt?.ToString("o", CultureInfo.InvariantCulture));
            // The invariant culture fixes the point as decimal separator and keeps the scale, so
            // 143.00m is written as 143.00 and parses back with two decimals.
            Append(text, TOTAL_KEY, FormatDecimal(result.Total));
            Append(text, PAYMENT_KEY, result.PaymentMethod?.ToString());
            // Doruceni must come first in each group, because the reader opens the group on that
            // key.
            foreach (ReceiptDeliveryResult delivery in result.Deliveries)
            {
                Append(text, DELIVERY_KEY, delivery.Target.ToString());
                Append(text, DELIVERY_STATUS_KEY, delivery.Status.ToString());
                Append(text, DELIVERY_RESPONSE_KEY, delivery.Response);
                Append(text, DELIVERY_ERROR_KEY, delivery.Error);
                Append(text, DELIVERY_POK_KEY, delivery.Pok);
                // ReceivedAt is a DateTimeOffset read back with ParseTimeOffset, while
                // LastAttemptAt below is a DateTime read with ParseTime; both use the o format.
                Append(text, DELIVERY_RECEIVED_KEY, delivery.ReceivedAt?.ToString("o", CultureInfo.InvariantCulture));
                Append(text, DELIVERY_ENVIRONMENT_KEY, delivery.Environment?.ToString());
                Append(text, DELIVERY_TEST_KEY, FormatBool(delivery.IsTest));
                Append(text, DELIVERY_VERIFICATION_KEY, FormatBool(delivery.IsVerification));
                Append(text, DELIVERY_WARNINGS_KEY, delivery.Warnings);
                Append(text, DELIVERY_ERROR_CODE_KEY, delivery.ErrorCode?.ToString(CultureInfo.InvariantCulture));
                Append(text, DELIVERY_TRANSACTION_ID_KEY, delivery.TransactionId);
                Append(text, DELIVERY_DRAFT_ID_KEY, delivery.DraftId);
                Append(text, DELIVERY_ATTEMPTS_KEY, delivery.Attempts?.ToString(CultureInfo.InvariantCulture));
                Append(text, DELIVERY_LAST_ATTEMPT_KEY, delivery.LastAttemptAt?.ToString("o", CultureInfo.InvariantCulture));
                Append(text, DELIVERY_OVERDUE_KEY, FormatBool(delivery.IsOverdue));
                Append(text, DELIVERY_REASON_KEY, delivery.Reason);
            }
            return text.ToString();
        }

        /// <summary>
        /// Reverse of SerializeResult. The second line must be Stav; the remaining keys may come in
        /// any order, and Doruceni* keys apply to the last Doruceni group.
        /// </summary>
        public static ReceiptResult ParseResult(string text)
        {
            List<KeyValuePair<string, string>> values = ReadValues(text);
            // A request message fails here, because its second line is Typ, not Stav.
            ReceiptResultStatus status = ParseEnum<ReceiptResultStatus>(Single(values, STATUS_KEY), STATUS_KEY);
            List<string> errors = new List<string>();
            string warning = null;
            string subject = null;
            Guid? receiptId = null;
            string number = null;
            DateTime? issuedAt = null;
            decimal? total = null;
            PaymentMethod? paymentMethod = null;
            List<DeliveryBuilder> deliveries = new List<DeliveryBuilder>();

            foreach (KeyValuePair<string, string> value in values.Skip(2))
            {
                string valueText = value.Value;
                switch (value.Key)
                {
                    case ERROR_KEY: errors.Add(valueText ?? string.Empty); break;
                    case WARNING_KEY: warning = valueText; break;
                    case SUBJECT_KEY: subject = valueText; break;
                    // An empty ReceiptId= stays null; any other value must be in D format.
                    case RECEIPT_ID_KEY: receiptId = valueText == null ? (Guid?)null : ParseGuid(valueText); break;
                    case NUMBER_KEY: number = valueText; break;
                    case TIME_KEY: issuedAt = valueText == null ? (DateTime?)null : ParseTime(valueText); break;
                    // ParseDecimal maps null to null itself, so this key needs no separate null
                    // check, unlike the Guid and time keys.
                    case TOTAL_KEY: total = ParseDecimal(valueText, value.Key); break;
                    case PAYMENT_KEY: paymentMethod = ParseOptionalEnum<PaymentMethod>(valueText, value.Key); break;
                    // Target is required: it goes through ParseEnum, not the optional variant.
                    case DELIVERY_KEY: deliveries.Add(new DeliveryBuilder { Target = ParseEnum<DeliveryTarget>(valueText, value.Key) }); break;
                    // A group with no DoruceniStav line keeps the default DeliveryStatus of its
                    // builder.
                    case DELIVERY_STATUS_KEY: CurrentDelivery(deliveries, value.Key).Status = ParseEnum<DeliveryStatus>(valueText, value.Key); break;
                    case DELIVERY_RESPONSE_KEY: CurrentDelivery(deliveries, value.Key).Response = valueText; break;
                    case DELIVERY_ERROR_KEY: CurrentDelivery(deliveries, value.Key).Error = valueText; break;
                    case DELIVERY_POK_KEY: CurrentDelivery(deliveries, value.Key).Pok = valueText; break;
                    case DELIVERY_RECEIVED_KEY: CurrentDelivery(deliveries, value.Key).ReceivedAt = valueText == null ? (DateTimeOffset?)null : ParseTimeOffset(valueText); break;
                    case DELIVERY_ENVIRONMENT_KEY: CurrentDelivery(deliveries, value.Key).Environment = ParseOptionalEnum<EetEnvironment>(valueText, value.Key); break;
                    case DELIVERY_TEST_KEY: CurrentDelivery(deliveries, value.Key).IsTest = ParseBool(valueText, value.Key); break;
                    case DELIVERY_VERIFICATION_KEY: CurrentDelivery(deliveries, value.Key).IsVerification = ParseBool(valueText, value.Key); break;
                    case DELIVERY_WARNINGS_KEY: CurrentDelivery(deliveries, value.Key).Warnings = valueText; break;
                    // ParseInt has no null branch, so null is handled here. NumberStyles.Integer
                    // also accepts a sign and surrounding white space.
                    case DELIVERY_ERROR_CODE_KEY: CurrentDelivery(deliveries, value.Key).ErrorCode = valueText == null ? (int?)null : ParseInt(valueText, value.Key); break;
                    case DELIVERY_TRANSACTION_ID_KEY: CurrentDelivery(deliveries, value.Key).TransactionId = valueText; break;
                    case DELIVERY_DRAFT_ID_KEY: CurrentDelivery(deliveries, value.Key).DraftId = valueText; break;
                    case DELIVERY_ATTEMPTS_KEY: CurrentDelivery(deliveries, value.Key).Attempts = valueText == null ? (int?)null : ParseInt(valueText, value.Key); break;
                    case DELIVERY_LAST_ATTEMPT_KEY: CurrentDelivery(deliveries, value.Key).LastAttemptAt = valueText == null ? (DateTime?)null : ParseTime(valueText); break;
                    case DELIVERY_OVERDUE_KEY: CurrentDelivery(deliveries, value.Key).IsOverdue = ParseBool(valueText, value.Key); break;
                    case DELIVERY_REASON_KEY: CurrentDelivery(deliveries, value.Key).Reason = valueText; break;
                    default:
                        throw new FormatException("Neznámý klíč odpovědi " + value.Key + ".");
                }
            }
            // Target, Status, Response and Error go through the constructor, and the rest through
            // the object initializer, so each builder property is copied once.
            return new ReceiptResult(
                status,
                errors,
                warning,
                subject,
                receiptId,
                number,
                issuedAt,
                total,
                deliveries.Select(d => new ReceiptDeliveryResult(
                    d.Target, d.Status, d.Response, d.Error)
                {
                    Pok = d.Pok,
                    ReceivedAt = d.ReceivedAt,
                    Environment = d.Environment,
                    IsTest = d.IsTest,
                    IsVerification = d.IsVerification,
                    Warnings = d.Warnings,
                    ErrorCode = d.ErrorCode,
                    TransactionId = d.TransactionId,
                    DraftId = d.DraftId,
                    Attempts = d.Attempts,
                    LastAttemptAt = d.LastAttemptAt,
                    IsOverdue = d.IsOverdue,
                    Reason = d.Reason
                }).ToList(),
                null,
                null,
                paymentMethod);
        }

        private static InstanceMessage ParseOpen(List<KeyValuePair<string, string>> values)
        {
            // Okno i Subjekt smí jít v libovolném pořadí a nejsou exkluzivní.
            // Neznámé a opakované klíče odmítáme.
            RequestedWindow? window = null;
            string subjectId = null;
            // An ordinal set of the keys seen so far. Add returns false on a second occurrence,
            // for example a second Okno line.
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> value in values.Skip(2))
            {
                if (!keys.Add(value.Key))
                    throw new FormatException(string.Format(
                        "Klíč {0} je ve zprávě {1} vícekrát.", value.Key, InstanceMessageType.Open));
                switch (value.Key)
                {
                    case WINDOW_KEY:
                        window = ParseEnum<RequestedWindow>(value.Value, WINDOW_KEY);
                        break;
                    case SUBJECT_KEY:
                        // Serialize writes Subjekt only when it has a value, so an empty Subjekt=
                        // line is treated as malformed rather than missing.
                        subjectId = value.Value ?? throw new FormatException("Klíč Subjekt nemá hodnotu.");
                        break;
                    default:
                        throw new FormatException(string.Format(
                            "Zpráva {0} smí mít jen klíče {1} a {2} (ne {3}).",
                            InstanceMessageType.Open, WINDOW_KEY, SUBJECT_KEY, value.Key));
                }
            }
            if (window == null && subjectId == null)
                throw new FormatException(string.Format(
                    "Zpráva {0} musí mít klíč {1} nebo {2}.",
                    InstanceMessageType.Open, WINDOW_KEY, SUBJECT_KEY));
            // Open repeats the presence check and rebuilds the same message the sender created.
            return Open(window, subjectId);
        }

        /// <summary>
        /// Splits the text into ordered key/value pairs and validates the header. Lines are split
        /// on LF only and blank lines are dropped, so the trailing LF after the last Append adds no
        /// entry.
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadValues(string text)
        {
            if (text == null) throw new FormatException("Prázdná zpráva.");
            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // Only the first = separates key from value, so a value may contain =; for
                // example, Vystup=a=b gives the value a=b.
                int index = line.IndexOf('=');
                // index is -1 when there is no = and 0 when the key is empty; both are rejected.
                if (index <= 0) throw new FormatException("Neplatný řádek zprávy „" + line + "“.");
                // An empty value becomes null, which is how the Key= lines Serialize writes for
                // null come back as null.
                string value = Unescape(line.Substring(index + 1));
                values.Add(new KeyValuePair<string, string>(line.Substring(0, index),
                    value.Length == 0 ? null : value));
            }
            // Requires Verze as the first line and at least one more line, so Single can read
            // values[1].
            if (values.Count < 2 || values[0].Key != VERSION_KEY)
                throw new FormatException("Zpráva nemá verzi protokolu.");
            // Compared as text, so Verze=08 does not match 8.
            if (values[0].Value != VERSION.ToString(CultureInfo.InvariantCulture))
                throw new FormatException(string.Format("Běžící program používá jinou verzi protokolu ({0}, očekávána {1})", values[0].Value, VERSION)
                    + " – ukončete ho a spusťte stejnou verzi programu.");
            return values;
        }

        /// <summary>
        /// Reads the value of the second line after checking its key. Callers use it for Typ in
        /// requests and Stav in replies, which is why both parsers skip two lines afterwards.
        /// </summary>
        private static string Single(List<KeyValuePair<string, string>> values, string key)
        {
            if (values[1].Key != key) throw new FormatException("Zpráva nezačíná klíčem " + key + ".");
            return values[1].Value;
        }

        private static void Append(StringBuilder text, string key, string value)
        {
            // A null value becomes an empty value through Escape, and ReadValues reads it back as
            // null.
            text.Append(key).Append('=').Append(Escape(value)).Append('\n');
        }

        /// <summary>Escape hodnoty pro jeden řádek zprávy.</summary>
        private static string Escape(string value)
        {
            // Backslashes are doubled first; doing it after the CR and LF replacements would
            // double the backslashes those replacements add. Example: C:\Doklady\prijem.json
            // becomes C:\\Doklady\\prijem.json, and a line break inside a value becomes the two
            // characters \n, so no value can split a line.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>Zpětný převod k Escape.</summary>
        private static string Unescape(string value)
        {
            // Reads left to right, and a backslash consumes the next character, so \\n decodes to
            // a backslash followed by n, not to a newline.
            StringBuilder text = new StringBuilder(value.Length);
            for (int position = 0; position < value.Length; position++)
            {
                char character = value[position];
                if (character != '\\')
                {
                    text.Append(character);
                    continue;
                }
                // A value that ends in a lone backslash has nothing to escape and is rejected.
                if (++position >= value.Length)
                    throw new FormatException("Neúplná escape sekvence ve zprávě.");
                // Only the three escapes Escape produces are accepted; anything else, such as \t,
                // throws.
                switch (value[position])
                {
                    case '\\': text.Append('\\'); break;
                    case 'r': text.Append('\r'); break;
                    case 'n': text.Append('\n'); break;
                    default:
                        throw new FormatException(string.Format("Neznámá escape sekvence \\{0} ve zprávě.", value[position]));
                }
            }
            return text.ToString();
        }

        private static string FormatDecimal(decimal? value)
        {
            // Null stays null, so Append writes an empty value.
            return value?.ToString(CultureInfo.InvariantCulture);
        }

        private static decimal? ParseDecimal(string value, string key)
        {
            if (value == null) return null;
            // NumberStyles.Number allows a sign, a decimal point and thousands separators but no
            // exponent, read in the invariant culture to match FormatDecimal.
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
                throw new FormatException("Neplatné číslo " + key + "=" + value + ".");
            return result;
        }

        private static string FormatBool(bool? value)
        {
            // 1 and 0 are the only spellings ParseBool accepts.
            return value == null ? null : (value.Value ? "1" : "0");
        }

        private static bool? ParseBool(string value, string key)
        {
            // Anything other than null, 1 or 0, for example true, is rejected.
            switch (value)
            {
                case null: return null;
                case "1": return true;
                case "0": return false;
            }
            throw new FormatException("Neplatná hodnota " + key + "=" + value + ".");
        }

        private static int ParseInt(string value, string key)
        {
            // Callers check for null first, because this method has no null branch.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
                throw new FormatException("Neplatné číslo " + key + "=" + value + ".");
            return result;
        }

        private static DateTimeOffset ParseTimeOffset(string value)
        {
            // Requires the exact round-trip pattern with an offset, as written by ToString("o") on
            // a DateTimeOffset.
            if (!DateTimeOffset.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset result))
                throw new FormatException("Neplatný čas " + value + ".");
            return result;
        }

        private static Guid ParseGuid(string value)
        {
            // Accepts only the hyphenated D layout that SerializeResult writes.
            if (!Guid.TryParseExact(value, "D", out Guid result))
                throw new FormatException("Neplatné Id účtenky " + value + ".");
            return result;
        }

        private static DateTime ParseTime(string value)
        {
            // RoundtripKind restores Kind from the suffix: Z gives Utc, an offset gives Local, and
            // no suffix gives Unspecified.
            if (!DateTime.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime result))
                throw new FormatException("Neplatný čas " + value + ".");
            return result;
        }

        private static TEnum ParseEnum<TEnum>(string value, string key) where TEnum : struct
        {
            // The name lookup is left to EnumNames; on failure the message names both the key and
            // the rejected value.
            if (!EnumNames.TryParse(value, out TEnum result))
                throw new FormatException("Neplatná hodnota " + key + "=" + value + ".");
            return result;
        }

        /// <summary>Hodnota enumu, nebo null při chybějící hodnotě.</summary>
        private static TEnum? ParseOptionalEnum<TEnum>(string value, string key) where TEnum : struct
        {
            return value == null ? (TEnum?)null : ParseEnum<TEnum>(value, key);
        }

        /// <summary>
        /// Item keys refer to the most recent Polozka; an item key before any Polozka throws.
        /// </summary>
        private static ItemBuilder CurrentItem(List<ItemBuilder> items, string key)
        {
            if (items.Count == 0) throw new FormatException("Klíč " + key + " před začátkem položky.");
            return items[items.Count - 1];
        }

        /// <summary>
        /// Delivery keys refer to the most recent Doruceni; a delivery key before any Doruceni
        /// throws.
        /// </summary>
        private static DeliveryBuilder CurrentDelivery(List<DeliveryBuilder> deliveries, string key)
        {
            if (deliveries.Count == 0) throw new FormatException("Klíč " + key + " před začátkem odeslání.");
            return deliveries[deliveries.Count - 1];
        }

        /// <summary>
        /// Mutable collector for one item while its lines are read; Parse turns each one into a
        /// ReceiptRequestItem after the loop.
        /// </summary>
        private sealed class ItemBuilder
        {
            public string Source { get; set; }
            public string Name { get; set; }
            public decimal? Quantity { get; set; }
            public decimal? UnitPrice { get; set; }
            public VatRate? VatRate { get; set; }
        }

        /// <summary>
        /// Mutable collector for one delivery group. Target is set by the Doruceni line that
        /// creates it, and ParseResult copies every property into a ReceiptDeliveryResult.
        /// </summary>
        private sealed class DeliveryBuilder
        {
            public DeliveryTarget Target { get; set; }
            public DeliveryStatus Status { get; set; }
            public string Response { get; set; }
            public string Error { get; set; }
            public string Pok { get; set; }
            public DateTimeOffset? ReceivedAt { get; set; }
            public EetEnvironment? Environment { get; set; }
            public bool? IsTest { get; set; }
            public bool? IsVerification { get; set; }
            public string Warnings { get; set; }
            public int? ErrorCode { get; set; }
            public string TransactionId { get; set; }
            public string DraftId { get; set; }
            public int? Attempts { get; set; }
            public DateTime? LastAttemptAt { get; set; }
            public bool? IsOverdue { get; set; }
            public string Reason { get; set; }
        }
    }
}
