/*
 * Encodes messages passed between program instances as newline-separated key=value text, and
 * decodes them again. It covers three kinds of request (activate, open a window or subject,
 * process a receipt) and the receipt result sent back. Serialize and SerializeResult write the
 * protocol version first and the type or status second. ReadValues checks the version, Single
 * reads the second line, and Parse or ParseResult then walk the remaining lines through a switch
 * on the key. Items and deliveries are groups: a start key opens a builder and the keys after it
 * fill the newest one. Null and empty values encode alike and read back as null.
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
   /// Zpráva mezi instancemi programu: aktivace, otevření okna anebo účtenka ke zpracování.
   /// Text z řádků klíč=hodnota; zpětné lomítko a konce řádků v hodnotách jsou escapované.
   /// </summary>
   public sealed class InstanceMessage
   {
      /// <summary>Verze protokolu; zpráva s jinou verzí se odmítne.</summary>
      public const int VERSION = 8;
      /// <summary>
      /// These strings are written verbatim as keys, so a peer that uses a different spelling
      /// reaches the unknown-key FormatException in Parse or ParseResult; Subjekt, Platba and Chyba
      /// are shared by requests and results.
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
      /// Private, so each message comes from Activate, Open, ForReceipt or one of the Parse
      /// methods; Receipt is set only for receipts, Window and SubjectId only for Open.
      /// </summary>
      private InstanceMessage(InstanceMessageType type, ReceiptRequestReadResult receipt, RequestedWindow? window = null, string subjectId = null)
      {
         Type = type;
         Receipt = receipt;
         Window = window;
         SubjectId = subjectId;
      }

      /// <summary>Druh zprávy.</summary>
      public InstanceMessageType Type { get; }

      /// <summary>Účtenka ke zpracování. Jen pro <see cref="InstanceMessageType.Receipt"/>.</summary>
      public ReceiptRequestReadResult Receipt { get; }

      /// <summary>Které okno běžící instance otevřít. Jen pro <see cref="InstanceMessageType.Open"/>.</summary>
      public RequestedWindow? Window { get; }

      /// <summary>
      /// Subjekt, ve kterém se okno otevře; null = výchozí. Jen pro <see cref="InstanceMessageType.Open"/>.
      /// </summary>
      public string SubjectId { get; }

      /// <summary>Požadavek, aby se běžící instance aktivovala.</summary>
      public static InstanceMessage Activate()
      {
         return new InstanceMessage(InstanceMessageType.Activate, null);
      }

      /// <summary>
      /// Požadavek otevřít okno a/nebo přepnout subjekt. Aspoň jedno ze dvou musí být zadané.
      /// </summary>
      public static InstanceMessage Open(RequestedWindow? window, string subjectId)
      {
         if (!window.HasValue && string.IsNullOrEmpty(subjectId))
            throw new ArgumentException("Zadejte okno nebo subjekt.", nameof(subjectId));
         // An empty subject is stored as null, so Serialize leaves out the Subjekt line rather
         // than writing a blank one, which ParseOpen would reject.
         return new InstanceMessage(InstanceMessageType.Open, null, window, string.IsNullOrEmpty(subjectId) ? null : subjectId);
      }

      /// <summary>
      /// Wraps an already read receipt request, including any errors found while reading it; a null
      /// argument throws ArgumentNullException.
      /// </summary>
      public static InstanceMessage ForReceipt(ReceiptRequestReadResult receipt)
      {
         return new InstanceMessage(InstanceMessageType.Receipt, receipt ?? throw new ArgumentNullException(nameof(receipt)));
      }

      /// <summary>
      /// Převede zprávu na text pro běžící instanci. Chybějící hodnoty se zapíší jako prázdné.
      /// </summary>
      public string Serialize()
      {
         // The version must be the first line and the type the second, because ReadValues checks
         // values[0] for the version and Parse reads the type from values[1] through Single. For
         // example, Activate gives "Verze=8\nTyp=Activate\n".
         StringBuilder text = new StringBuilder();
         Append(text, VERSION_KEY, VERSION.ToString(CultureInfo.InvariantCulture));
         Append(text, TYPE_KEY, Type.ToString());
         // An Open message carries only Okno and/or Subjekt, each written only when set, which
         // matches ParseOpen's rule that no other key and no duplicate may appear.
         if (Type == InstanceMessageType.Open)
         {
            if (Window.HasValue)
               Append(text, WINDOW_KEY, Window.ToString());
            if (SubjectId != null)
               Append(text, SUBJECT_KEY, SubjectId);
            return text.ToString();
         }
         // Any type other than Open and Receipt, such as Activate, ends after the version and type
         // lines.
         if (Type != InstanceMessageType.Receipt)
            return text.ToString();

         // Request fields are written even when null or empty. Append turns them into an empty
         // value, ReadValues turns that back into null, and the optional parsers map null to an
         // unset value.
         ReceiptRequest request = Receipt.Request;
         Append(text, SUBJECT_KEY, request.Subject);
         Append(text, MODE_KEY, request.Mode.ToString());
         Append(text, REVENUE_TYPE_KEY, request.RevenueType.HasValue ? request.RevenueType.Value.ToString() : null);
         Append(text, PRINT_MODE_KEY, request.PrintMode.HasValue ? request.PrintMode.Value.ToString() : null);
         Append(text, OUTPUT_KEY, request.OutputPath);
         // OutputEncoding is not nullable, so this line always carries an enum name that ParseEnum
         // must accept.
         Append(text, OUTPUT_ENCODING_KEY, request.OutputEncoding.ToString());
         Append(text, EXTERNAL_ID_KEY, request.ExternalId);
         Append(text, PAYMENT_KEY, request.PaymentMethod.HasValue ? request.PaymentMethod.Value.ToString() : null);
         Append(text, PRIRETRA_KEY, FormatBool(request.PrireTraEnabled));
         EetRequest eet = request.Eet;
         Append(text, EET_ENABLED_KEY, FormatBool(eet.IsEnabled));
         Append(text, EET_TAX_ID_KEY, eet.TaxIdNumber);
         Append(text, EET_EIC_KEY, eet.Eic);
         Append(text, EET_NUMBER_KEY, eet.Number);
         Append(text, EET_UNIT_KEY, eet.UnitId);
         Append(text, EET_CASH_REGISTER_KEY, eet.CashRegisterId);
         Append(text, EET_AMOUNT_KEY, FormatDecimal(eet.Amount));
         // The round-trip "o" format keeps the DateTime's Kind marker, which ParseTime restores
         // with DateTimeStyles.RoundtripKind.
         Append(text, EET_DATE_KEY, eet.IssuedAt.HasValue ? eet.IssuedAt.Value.ToString("o", CultureInfo.InvariantCulture) : null);
         Append(text, EET_CERTIFICATE_KEY, eet.CertificateThumbprint);
         Append(text, EET_ENVIRONMENT_KEY, eet.Environment.HasValue ? eet.Environment.Value.ToString() : null);
         Append(text, EET_VERIFICATION_KEY, FormatBool(eet.IsVerification));
         Append(text, EET_DELEGATING_EIC_KEY, eet.DelegatingEic);
         Append(text, EET_MULTIPLE_TAXPAYERS_KEY, FormatBool(eet.IsMultipleTaxpayers));
         Append(text, EET_AMOUNT_FOR_LATER_DRAWING_KEY, FormatDecimal(eet.AmountForLaterDrawing));
         Append(text, EET_LATER_DRAWING_AMOUNT_KEY, FormatDecimal(eet.LaterDrawingAmount));

         // Each error gets its own Chyba line, so the count and order of errors survive; an empty
         // error reads back as string.Empty.
         foreach (string error in Receipt.Errors)
            Append(text, ERROR_KEY, error);

         foreach (ReceiptRequestItem item in request.Items)
         {
            // Polozka must come first in each group because Parse starts a new ItemBuilder on it
            // and attaches the following Nazev, Mnozstvi, Cena and Sazba lines to that newest
            // builder.
            Append(text, ITEM_KEY, item.Source);
            Append(text, ITEM_NAME_KEY, item.Name);
            Append(text, ITEM_QUANTITY_KEY, FormatDecimal(item.Quantity));
            Append(text, ITEM_PRICE_KEY, FormatDecimal(item.UnitPrice));
            Append(text, ITEM_VAT_RATE_KEY, item.VatRate.HasValue ? item.VatRate.Value.ToString() : null);
         }
         return text.ToString();
      }

      /// <summary>
      /// Přečte zprávu vytvořenou <see cref="Serialize"/>. Nerozpoznaný klíč znamená jinou verzi
      /// programu a skončí <see cref="FormatException"/>.
      /// </summary>
      public static InstanceMessage Parse(string text)
      {
         // ReadValues has already ensured at least two lines and a matching version, so Single can
         // read values[1] without a bounds check.
         List<KeyValuePair<string, string>> values = ReadValues(text);
         InstanceMessageType type = ParseEnum<InstanceMessageType>(Single(values, TYPE_KEY), TYPE_KEY);
         // An Activate message returns here, and any lines after the type are not read.
         if (type == InstanceMessageType.Activate)
            return Activate();
         // Only Activate and Open are tested here; every other type value goes on to be read as a
         // receipt.
         if (type == InstanceMessageType.Open)
            return ParseOpen(values);

         // These defaults apply when a key is missing: mode Interactive, encoding Utf8 and
         // everything else null. A key that appears twice keeps its last value.
         string subjectId = null;
         ReceiptRequestMode mode = ReceiptRequestMode.Interactive;
         RevenueType? revenueType = null;
         PrintMode? printMode = null;
         string outputPath = null;
         FileEncoding outputEncoding = FileEncoding.Utf8;
         string externalId = null;
         PaymentMethod? paymentMethod = null;
         bool? prireTraEnabled = null;
         List<string> errors = new List<string>();
         List<ItemBuilder> items = new List<ItemBuilder>();
         EetRequest eet = new EetRequest();
         // Skip(2) passes over the version and type lines, which were already checked.
         foreach (KeyValuePair<string, string> pair in values.Skip(2))
         {
            string value = pair.Value;
            switch (pair.Key)
            {
               case SUBJECT_KEY: subjectId = value; break;
               case MODE_KEY: mode = ParseEnum<ReceiptRequestMode>(value, MODE_KEY); break;
               case REVENUE_TYPE_KEY: revenueType = ParseOptionalEnum<RevenueType>(value, REVENUE_TYPE_KEY); break;
               case PRINT_MODE_KEY: printMode = ParseOptionalEnum<PrintMode>(value, PRINT_MODE_KEY); break;
               case OUTPUT_KEY: outputPath = value; break;
               case OUTPUT_ENCODING_KEY: outputEncoding = ParseEnum<FileEncoding>(value, OUTPUT_ENCODING_KEY); break;
               case EXTERNAL_ID_KEY: externalId = value; break;
               case PAYMENT_KEY: paymentMethod = ParseOptionalEnum<PaymentMethod>(value, PAYMENT_KEY); break;
               case PRIRETRA_KEY: prireTraEnabled = ParseBool(value, PRIRETRA_KEY); break;
               // An empty Chyba line is null after ReadValues and is kept as string.Empty, so the
               // error count matches what was sent.
               case ERROR_KEY: errors.Add(value ?? string.Empty); break;
               // Starting a new builder here makes all later item keys apply to this item until
               // the next Polozka.
               case ITEM_KEY: items.Add(new ItemBuilder { Source = value }); break;
               // CurrentItem throws if no Polozka has come yet, so an item field can never be lost
               // or applied to the wrong item.
               case ITEM_NAME_KEY: CurrentItem(items, pair.Key).Name = value; break;
               case ITEM_QUANTITY_KEY: CurrentItem(items, pair.Key).Quantity = ParseDecimal(value, pair.Key); break;
               case ITEM_PRICE_KEY: CurrentItem(items, pair.Key).UnitPrice = ParseDecimal(value, pair.Key); break;
               case ITEM_VAT_RATE_KEY: CurrentItem(items, pair.Key).VatRate = ParseOptionalEnum<VatRate>(value, pair.Key); break;
               case EET_ENABLED_KEY: eet.IsEnabled = ParseBool(value, pair.Key); break;
               case EET_TAX_ID_KEY: eet.TaxIdNumber = value; break;
               case EET_EIC_KEY: eet.Eic = value; break;
               case EET_NUMBER_KEY: eet.Number = value; break;
               case EET_UNIT_KEY: eet.UnitId = value; break;
               case EET_CASH_REGISTER_KEY: eet.CashRegisterId = value; break;
               case EET_AMOUNT_KEY: eet.Amount = ParseDecimal(value, pair.Key); break;
               // The null check is needed because ParseTime would reject a null value rather than
               // return an unset time.
               case EET_DATE_KEY: eet.IssuedAt = value == null ? (DateTime?)null : ParseTime(value); break;
               case EET_CERTIFICATE_KEY: eet.CertificateThumbprint = value; break;
               case EET_ENVIRONMENT_KEY: eet.Environment = ParseOptionalEnum<EetEnvironment>(value, pair.Key); break;
               case EET_VERIFICATION_KEY: eet.IsVerification = ParseBool(value, pair.Key); break;
               case EET_DELEGATING_EIC_KEY: eet.DelegatingEic = value; break;
               case EET_MULTIPLE_TAXPAYERS_KEY: eet.IsMultipleTaxpayers = ParseBool(value, pair.Key); break;
               case EET_AMOUNT_FOR_LATER_DRAWING_KEY: eet.AmountForLaterDrawing = ParseDecimal(value, pair.Key); break;
               case EET_LATER_DRAWING_AMOUNT_KEY: eet.LaterDrawingAmount = ParseDecimal(value, pair.Key); break;
               // Any key not listed, including Typ or Verze appearing again, ends in
               // FormatException.
               default:
                  throw new FormatException("Neznámý klíč zprávy " + pair.Key + ".");
            }
         }

         // Items are built only after all lines are read, since their fields arrive one line at a
         // time; a missing source becomes string.Empty.
         List<ReceiptRequestItem> requestItems = items.Select(i => new ReceiptRequestItem(i.Source ?? string.Empty,
            i.Name, i.Quantity, i.UnitPrice, i.VatRate)).ToList();
         ReceiptRequest request = new ReceiptRequest(subjectId, mode, revenueType, printMode, outputPath, outputEncoding,
            requestItems, eet, externalId, null, paymentMethod, prireTraEnabled);
         // The errors read from the text become the errors of the new read result, so the
         // receiving instance sees the same problems the sender found.
         return ForReceipt(new ReceiptRequestReadResult(request, errors, null));
      }

      /// <summary>
      /// Převede výsledek zpracování účtenky na text, který se vrací druhé instanci.
      /// </summary>
      public static string SerializeResult(ReceiptResult result)
      {
         // The version and status lines lead so that ParseResult can find the status through
         // Single at values[1].
         if (result == null)
            throw new ArgumentNullException(nameof(result));
         StringBuilder text = new StringBuilder();
         Append(text, VERSION_KEY, VERSION.ToString(CultureInfo.InvariantCulture));
         Append(text, STATUS_KEY, result.Status.ToString());
         foreach (string error in result.Errors)
            Append(text, ERROR_KEY, error);
         Append(text, WARNING_KEY, result.Warning);
         Append(text, SUBJECT_KEY, result.SubjectId);
         // The "D" format gives 32 hex digits split by hyphens into groups of 8-4-4-4-12, which is
         // the one format ParseGuid accepts.
         Append(text, RECEIPT_ID_KEY, result.ReceiptId.HasValue ? result.ReceiptId.Value.ToString("D") : null);
         Append(text, NUMBER_KEY, result.Number);
         Append(text, TIME_KEY, result.IssuedAt.HasValue ? result.IssuedAt.Value.ToString("o", CultureInfo.InvariantCulture) : null);
         Append(text, TOTAL_KEY, FormatDecimal(result.Total));
         Append(text, PAYMENT_KEY, result.PaymentMethod.HasValue ? result.PaymentMethod.Value.ToString() : null);
         // Each delivery starts with a Doruceni line holding its target; the lines that follow
         // belong to it until the next Doruceni line.
         foreach (ReceiptDeliveryResult delivery in result.Deliveries)
         {
            Append(text, DELIVERY_KEY, delivery.Target.ToString());
            Append(text, DELIVERY_STATUS_KEY, delivery.Status.ToString());
            Append(text, DELIVERY_RESPONSE_KEY, delivery.Response);
            Append(text, DELIVERY_ERROR_KEY, delivery.Error);
            Append(text, DELIVERY_POK_KEY, delivery.Pok);
            // ReceivedAt is a DateTimeOffset, so "o" writes its offset and ParseTimeOffset reads
            // it back into the same type; LastAttemptAt is a DateTime and goes through ParseTime
            // instead.
            Append(text, DELIVERY_RECEIVED_KEY, delivery.ReceivedAt.HasValue ? delivery.ReceivedAt.Value.ToString("o", CultureInfo.InvariantCulture) : null);
            Append(text, DELIVERY_ENVIRONMENT_KEY, delivery.Environment.HasValue ? delivery.Environment.Value.ToString() : null);
            Append(text, DELIVERY_TEST_KEY, FormatBool(delivery.IsTest));
            Append(text, DELIVERY_VERIFICATION_KEY, FormatBool(delivery.IsVerification));
            Append(text, DELIVERY_WARNINGS_KEY, delivery.Warnings);
            Append(text, DELIVERY_ERROR_CODE_KEY, delivery.ErrorCode.HasValue ? delivery.ErrorCode.Value.ToString(CultureInfo.InvariantCulture) : null);
            Append(text, DELIVERY_TRANSACTION_ID_KEY, delivery.TransactionId);
            Append(text, DELIVERY_DRAFT_ID_KEY, delivery.DraftId);
            Append(text, DELIVERY_ATTEMPTS_KEY, delivery.Attempts.HasValue ? delivery.Attempts.Value.ToString(CultureInfo.InvariantCulture) : null);
            Append(text, DELIVERY_LAST_ATTEMPT_KEY, delivery.LastAttemptAt.HasValue ? delivery.LastAttemptAt.Value.ToString("o", CultureInfo.InvariantCulture) : null);
            Append(text, DELIVERY_OVERDUE_KEY, FormatBool(delivery.IsOverdue));
            Append(text, DELIVERY_REASON_KEY, delivery.Reason);
         }
         return text.ToString();
      }

      /// <summary>Přečte výsledek vytvořený <see cref="SerializeResult"/>.</summary>
      public static ReceiptResult ParseResult(string text)
      {
         // Works like Parse: the version is checked and Stav must be the second line. Singly
         // valued keys keep their last occurrence, while errors and deliveries accumulate.
         List<KeyValuePair<string, string>> values = ReadValues(text);
         ReceiptResultStatus status = ParseEnum<ReceiptResultStatus>(Single(values, STATUS_KEY), STATUS_KEY);
         List<string> errors = new List<string>();
         string warning = null;
         string subjectId = null;
         Guid? receiptId = null;
         string number = null;
         DateTime? issuedAt = null;
         decimal? total = null;
         PaymentMethod? paymentMethod = null;
         List<DeliveryBuilder> deliveries = new List<DeliveryBuilder>();
         foreach (KeyValuePair<string, string> pair in values.Skip(2))
         {
            string value = pair.Value;
            switch (pair.Key)
            {
               case ERROR_KEY: errors.Add(value ?? string.Empty); break;
               case WARNING_KEY: warning = value; break;
               case SUBJECT_KEY: subjectId = value; break;
               // Null is handled before ParseGuid, which accepts only a complete "D" string.
               case RECEIPT_ID_KEY: receiptId = value == null ? (Guid?)null : ParseGuid(value); break;
               case NUMBER_KEY: number = value; break;
               case TIME_KEY: issuedAt = value == null ? (DateTime?)null : ParseTime(value); break;
               case TOTAL_KEY: total = ParseDecimal(value, pair.Key); break;
               case PAYMENT_KEY: paymentMethod = ParseOptionalEnum<PaymentMethod>(value, pair.Key); break;
               // A Doruceni line opens a new DeliveryBuilder with its target, and the following
               // delivery keys fill that builder through CurrentDelivery.
               case DELIVERY_KEY: deliveries.Add(new DeliveryBuilder { Target = ParseEnum<DeliveryTarget>(value, pair.Key) }); break;
               // If a delivery has no DoruceniStav line, its Status stays at the enum's default
               // value.
               case DELIVERY_STATUS_KEY: CurrentDelivery(deliveries, pair.Key).Status = ParseEnum<DeliveryStatus>(value, pair.Key); break;
               case DELIVERY_RESPONSE_KEY: CurrentDelivery(deliveries, pair.Key).Response = value; break;
               case DELIVERY_ERROR_KEY: CurrentDelivery(deliveries, pair.Key).Error = value; break;
               case DELIVERY_POK_KEY: CurrentDelivery(deliveries, pair.Key).Pok = value; break;
               case DELIVERY_RECEIVED_KEY: CurrentDelivery(deliveries, pair.Key).ReceivedAt = value == null ? (DateTimeOffset?)null : ParseTimeOffset(value); break;
               case DELIVERY_ENVIRONMENT_KEY: CurrentDelivery(deliveries, pair.Key).Environment = ParseOptionalEnum<EetEnvironment>(value, pair.Key); break;
               case DELIVERY_TEST_KEY: CurrentDelivery(deliveries, pair.Key).IsTest = ParseBool(value, pair.Key); break;
               case DELIVERY_VERIFICATION_KEY: CurrentDelivery(deliveries, pair.Key).IsVerification = ParseBool(value, pair.Key); break;
               case DELIVERY_WARNINGS_KEY: CurrentDelivery(deliveries, pair.Key).Warnings = value; break;
               // ParseInt does not accept null, so an empty value is turned into an unset code
               // here before parsing.
               case DELIVERY_ERROR_CODE_KEY: CurrentDelivery(deliveries, pair.Key).ErrorCode = value == null ? (int?)null : ParseInt(value, pair.Key); break;
               case DELIVERY_TRANSACTION_ID_KEY: CurrentDelivery(deliveries, pair.Key).TransactionId = value; break;
               case DELIVERY_DRAFT_ID_KEY: CurrentDelivery(deliveries, pair.Key).DraftId = value; break;
               case DELIVERY_ATTEMPTS_KEY: CurrentDelivery(deliveries, pair.Key).Attempts = value == null ? (int?)null : ParseInt(value, pair.Key); break;
               case DELIVERY_LAST_ATTEMPT_KEY: CurrentDelivery(deliveries, pair.Key).LastAttemptAt = value == null ? (DateTime?)null : ParseTime(value); break;
               case DELIVERY_OVERDUE_KEY: CurrentDelivery(deliveries, pair.Key).IsOverdue = ParseBool(value, pair.Key); break;
               case DELIVERY_REASON_KEY: CurrentDelivery(deliveries, pair.Key).Reason = value; break;
               default:
                  throw new FormatException("Neznámý klíč odpovědi " + pair.Key + ".");
            }
         }

         // Builders are copied into ReceiptDeliveryResult objects after every line has been read,
         // with the target, status, response and error passed to the constructor and the rest set
         // by the initializer.
         List<ReceiptDeliveryResult> requestDeliveries = deliveries.Select(d => new ReceiptDeliveryResult(d.Target, d.Status, d.Response, d.Error)
         {
            Pok = d.Pok, ReceivedAt = d.ReceivedAt, Environment = d.Environment, IsTest = d.IsTest,
            IsVerification = d.IsVerification, Warnings = d.Warnings, ErrorCode = d.ErrorCode,
            TransactionId = d.TransactionId, DraftId = d.DraftId, Attempts = d.Attempts,
            LastAttemptAt = d.LastAttemptAt, IsOverdue = d.IsOverdue, Reason = d.Reason,
         }).ToList();
         return new ReceiptResult(status, errors, warning, subjectId, receiptId, number, issuedAt,
            total, requestDeliveries, null, null, paymentMethod);
      }

      /// <summary>Zpráva Open: <c>Okno=</c>, <c>Subjekt=</c> anebo obojí, nic víc.</summary>
      private static InstanceMessage ParseOpen(List<KeyValuePair<string, string>> values)
      {
         RequestedWindow? window = null;
         string subjectId = null;
         // The set records each key seen, so Okno or Subjekt given twice is rejected rather than
         // silently overwritten.
         HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
         foreach (KeyValuePair<string, string> pair in values.Skip(2))
         {
            if (!seen.Add(pair.Key))
               throw new FormatException(string.Format("Klíč {0} je ve zprávě {1} vícekrát.", pair.Key, InstanceMessageType.Open));
            switch (pair.Key)
            {
               case WINDOW_KEY:
                  window = ParseEnum<RequestedWindow>(pair.Value, WINDOW_KEY);
                  break;
               case SUBJECT_KEY:
                  // ReadValues has already turned an empty value into null, so "Subjekt=" is
                  // rejected here instead of being treated as a missing subject.
                  subjectId = pair.Value ?? throw new FormatException("Klíč Subjekt nemá hodnotu.");
                  break;
               default:
                  throw new FormatException(string.Format("Zpráva {0} smí mít jen klíče {1} a {2} (ne {3}).",
                     InstanceMessageType.Open, WINDOW_KEY, SUBJECT_KEY, pair.Key));
            }
         }
         // Checked here so that a message with neither key fails with FormatException, like the
         // other parse errors, rather than with the ArgumentException Open would throw.
         if (!window.HasValue && subjectId == null)
            throw new FormatException(string.Format("Zpráva {0} musí mít klíč {1} nebo {2}.",
               InstanceMessageType.Open, WINDOW_KEY, SUBJECT_KEY));
         return Open(window, subjectId);
      }

      /// <summary>
      /// Splits the text into ordered key/value pairs and checks the version header. The order is
      /// kept because Single relies on position and item and delivery groups rely on sequence.
      /// </summary>
      private static List<KeyValuePair<string, string>> ReadValues(string text)
      {
         if (text == null)
            throw new FormatException("Prázdná zpráva.");
         List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
         // RemoveEmptyEntries drops blank lines, including the empty entry after the final '\n'
         // that Append always writes. Newlines inside values never split a line because Escape
         // replaced them.
         foreach (string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
         {
            int index = line.IndexOf('=');
            // An index of -1 means the line has no '='; 0 means the key is empty. Both are
            // rejected.
            if (index <= 0)
               throw new FormatException("Neplatný řádek zprávy „" + line + "“.");
            // Only the first '=' separates key from value, so a value such as "a=b" survives
            // whole.
            string value = Unescape(line.Substring(index + 1));
            // Empty values become null. This is what lets Append's empty output for null
            // round-trip, and it also means an empty string cannot be told apart from null.
            values.Add(new KeyValuePair<string, string>(line.Substring(0, index), value.Length == 0 ? null : value));
         }
         // At least two lines are required because Single reads values[1] directly.
         if (values.Count < 2 || values[0].Key != VERSION_KEY)
            throw new FormatException("Zpráva nemá verzi protokolu.");
         // The version is compared as text, so "8" matches while "08" or " 8" is refused with a
         // message asking to restart the other program.
         if (values[0].Value != VERSION.ToString(CultureInfo.InvariantCulture))
            throw new FormatException(string.Format("Běžící program používá jinou verzi protokolu ({0}, očekávána {1})", values[0].Value, VERSION) +
               " – ukončete ho a spusťte stejnou verzi programu.");
         return values;
      }

      /// <summary>
      /// Returns the value of the second line after checking that its key is the expected type or
      /// status key.
      /// </summary>
      private static string Single(List<KeyValuePair<string, string>> values, string key)
      {
         if (values[1].Key != key)
            throw new FormatException("Zpráva nezačíná klíčem " + key + ".");
         return values[1].Value;
      }

      /// <summary>
      /// Writes one line in the form key=value followed by '\n'; a null value becomes an empty
      /// value.
      /// </summary>
      private static void Append(StringBuilder text, string key, string value)
      {
         text.Append(key).Append('=').Append(Escape(value)).Append('\n');
      }

      private static string Escape(string value)
      {
         // The backslash is replaced first; if it came last, the backslashes added for \r and \n
         // would be doubled again. A value holding a backslash followed by a line break is written
         // as "\\\\\\n" (two backslashes, then backslash-n), and Unescape turns it back into the
         // same two characters.
         return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
      }

      /// <summary>
      /// Reverses Escape one character at a time, so "\\\\n" (two backslashes followed by n) yields
      /// a backslash and the letter n, not a line break.
      /// </summary>
      private static string Unescape(string value)
      {
         StringBuilder text = new StringBuilder(value.Length);
         for (int i = 0; i < value.Length; i++)
         {
            char c = value[i];
            if (c != '\\')
            {
               text.Append(c);
               continue;
            }
            // A backslash at the very end of a value has nothing to pair with, so it is rejected.
            if (++i >= value.Length)
               throw new FormatException("Neúplná escape sekvence ve zprávě.");
            switch (value[i])
            {
               case '\\': text.Append('\\'); break;
               case 'r': text.Append('\r'); break;
               case 'n': text.Append('\n'); break;
               // Any sequence other than \\, \r or \n is rejected.
               default: throw new FormatException(string.Format("Neznámá escape sekvence \\{0} ve zprávě.", value[i]));
            }
         }
         return text.ToString();
      }

      /// <summary>
      /// The invariant culture always writes '.' as the decimal point, whatever culture either
      /// instance runs under.
      /// </summary>
      private static string FormatDecimal(decimal? value)
      {
         return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;
      }

      /// <summary>
      /// NumberStyles.Number allows a sign, a decimal point, thousands separators and surrounding
      /// spaces, but no exponent. Decimal output from FormatDecimal never uses an exponent, so
      /// 1234.50 is written as "1234.50" and reads back with its two decimal places kept.
      /// </summary>
      private static decimal? ParseDecimal(string value, string key)
      {
         if (value == null)
            return null;
         if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
            throw new FormatException("Neplatné číslo " + key + "=" + value + ".");
         return result;
      }

      /// <summary>
      /// Null becomes no value, true becomes "1" and false becomes "0".
      /// </summary>
      private static string FormatBool(bool? value)
      {
         return !value.HasValue ? (string)null : (value.Value ? "1" : "0");
      }

      /// <summary>
      /// Only "1", "0" and null are accepted; text such as "true" throws FormatException with the
      /// key and value.
      /// </summary>
      private static bool? ParseBool(string value, string key)
      {
         switch (value)
         {
            case null: return null;
            case "1": return true;
            case "0": return false;
            default: throw new FormatException("Neplatná hodnota " + key + "=" + value + ".");
         }
      }

      /// <summary>
      /// Callers handle null before calling; NumberStyles.Integer allows a sign and surrounding
      /// spaces but no separators.
      /// </summary>
      private static int ParseInt(string value, string key)
      {
         if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            throw new FormatException("Neplatné číslo " + key + "=" + value + ".");
         return result;
      }

      /// <summary>
      /// Requires the round-trip "o" form that SerializeResult writes for DateTimeOffset values, so
      /// the offset is kept.
      /// </summary>
      private static DateTimeOffset ParseTimeOffset(string value)
      {
         if (!DateTimeOffset.TryParseExact(value, "o", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTimeOffset result))
            throw new FormatException("Neplatný čas " + value + ".");
         return result;
      }

      /// <summary>
      /// Accepts only the hyphenated "D" form written by SerializeResult.
      /// </summary>
      private static Guid ParseGuid(string value)
      {
         if (!Guid.TryParseExact(value, "D", out Guid result))
            throw new FormatException("Neplatné Id účtenky " + value + ".");
         return result;
      }

      /// <summary>
      /// With RoundtripKind, a value ending in Z comes back with Kind Utc, one with an offset comes
      /// back as local time with Kind Local, and one with neither comes back as Unspecified.
      /// </summary>
      private static DateTime ParseTime(string value)
      {
         if (!DateTime.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime result))
            throw new FormatException("Neplatný čas " + value + ".");
         return result;
      }

      /// <summary>
      /// Delegates to EnumNames.TryParse and, when that fails, throws a FormatException naming the
      /// key and the value.
      /// </summary>
      private static TEnum ParseEnum<TEnum>(string value, string key) where TEnum : struct
      {
         TEnum result;
         if (!EnumNames.TryParse(value, out result))
            throw new FormatException("Neplatná hodnota " + key + "=" + value + ".");
         return result;
      }

      /// <summary>
      /// Null means an unset enum; any other value must parse or the whole message is rejected.
      /// </summary>
      private static TEnum? ParseOptionalEnum<TEnum>(string value, string key) where TEnum : struct
      {
         return value == null ? (TEnum?)null : ParseEnum<TEnum>(value, key);
      }

      /// <summary>
      /// Returns the item opened by the latest Polozka line; throws if an item key appears before
      /// any Polozka.
      /// </summary>
      private static ItemBuilder CurrentItem(List<ItemBuilder> items, string key)
      {
         if (items.Count == 0)
            throw new FormatException("Klíč " + key + " před začátkem položky.");
         return items[items.Count - 1];
      }

      /// <summary>
      /// Returns the delivery opened by the latest Doruceni line; throws if a delivery key appears
      /// before any Doruceni.
      /// </summary>
      private static DeliveryBuilder CurrentDelivery(List<DeliveryBuilder> deliveries, string key)
      {
         if (deliveries.Count == 0)
            throw new FormatException("Klíč " + key + " před začátkem odeslání.");
         return deliveries[deliveries.Count - 1];
      }

      /// <summary>
      /// Mutable holder for one item while its fields arrive on separate lines; it becomes a
      /// ReceiptRequestItem once all lines are read.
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
      /// Mutable holder for one delivery while its lines are read. Target is set when the builder
      /// is created; all other fields stay at their defaults unless a line for them follows.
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
