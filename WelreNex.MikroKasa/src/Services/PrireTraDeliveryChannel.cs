/*
 * Connects prireTra to the shared DeliveryChannel. The constructor hands the base class an enabled
 * check and a configuration factory that both read Preferences. The factory decrypts the stored
 * access key and builds display-name tables for revenue types, receipt sources and payment
 * methods. CreateConfiguration adds a log file inside the subject's directory. The remaining
 * overrides supply empty per-receipt data, an overdue age that is never below one day, and a text
 * summary of a delivery record.
 */
using System;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Services
{
   /// <summary>
   /// Kanál odesílání přes prireTra.
   /// </summary>
   public sealed class PrireTraDeliveryChannel : DeliveryChannel
   {
      /// <summary>
      /// Thrown by CreatePrireTraConfiguration when SecretProtector cannot decrypt the stored key.
      /// </summary>
      public const string UNREADABLE_API_KEY_TEXT
         = "Zadejte přístupový klíč prireTra znovu (byl uložen jiným uživatelem Windows nebo na jiném počítači).";

      public PrireTraDeliveryChannel(IReceiptSender sender)
         : base(sender,
            preferences => preferences.IsPrireTraEnabled,
            CreatePrireTraConfiguration)
      {
      }

      private static SenderConfiguration CreatePrireTraConfiguration(Preferences preferences)
      {
         // A key that fails to decrypt stops configuration with InvalidOperationException rather
         // than sending with a wrong or empty key.
         if (!SecretProtector.TryUnprotect(preferences.PrireTraApiKey, out string key))
            throw new InvalidOperationException(UNREADABLE_API_KEY_TEXT);

         // A blank decrypted key is stored as null, not as an empty string, and any other key is
         // trimmed. ToDictionary throws if two entries map to the same key.
         return new PrireTraSenderConfiguration
         {
            ApiKey = string.IsNullOrWhiteSpace(key) ? null : key.Trim(),
            RevenueTypeNames = RevenueTypeInfo.All.ToDictionary(info => info.Type.ToString(), info => info.DisplayName),
            SourceNames = Enum.GetValues(typeof(ReceiptSource)).Cast<ReceiptSource>().ToDictionary(source => source, DeliveryTexts.GetSourceText),
            PaymentMethodNames = PaymentMethodInfo.All.ToDictionary(info => info.Method, info => info.DisplayName)
         };
      }

      public override SenderConfiguration CreateConfiguration(SubjectContext subject)
      {
         // Throws ArgumentNullException when subject is null. Otherwise it reads the subject's
         // current preferences at call time.
         if (subject == null) throw new ArgumentNullException(nameof(subject));

         // This cast holds because CreatePrireTraConfiguration always builds a
         // PrireTraSenderConfiguration. The log goes into the subject's directory, so each subject
         // keeps its own log.
         var configuration = (PrireTraSenderConfiguration) CreatePrireTraConfiguration(subject.PreferencesStore.Current);
         configuration.LogFilePath = System.IO.Path.Combine(subject.Directory, PrireTra.PrireTraFileLogger.FILE_NAME);
         return configuration;
      }

      /// <summary>
      /// Every receipt starts with a fresh, empty PrireTraDeliveryData; the context is not used.
      /// </summary>
      public override DeliveryData CreateDeliveryData(ReceiptIssueContext context) => new PrireTraDeliveryData();

      /// <summary>
      /// The overdue age is always at least one day, even for a zero or negative setting. For
      /// example, 0 gives 1 day and 7 gives 7 days. When prireTra is disabled the result is null.
      /// </summary>
      public override TimeSpan? GetOverdueAge(Preferences preferences)
         => preferences.IsPrireTraEnabled
            ? TimeSpan.FromDays(Math.Max(1, preferences.PrireTraOverdueDays))
            : (TimeSpan?) null;

      /// <summary>
      /// The first line reports the draft state. With a null record, or data of another type, it
      /// says no draft has been created yet. With a DraftId it names the draft and marks it
      /// completed or not completed.
      /// </summary>
      public override string Describe(DeliveryRecord record)
      {
         var data = record?.Data as PrireTraDeliveryData;
         var lines = new System.Collections.Generic.List<string>
         {
            data?.DraftId == null
               ? "Účetní polotovar zatím nebyl založen."
               : string.Format("Účetní polotovar {0:D}", data.DraftId.Value) + (data.IsCompleted ? " (kompletní)" : " (založený, nedokončený)")
         };
         // A second line is added only for a non-empty ErrorText. It includes the HTTP status when
         // LastHttpStatus is known.
         if (data != null && !string.IsNullOrEmpty(data.ErrorText))
         {
            lines.Add(data.LastHttpStatus == null
               ? "poslední chyba: " + data.ErrorText
               : string.Format("poslední chyba (HTTP {0}): {1}", data.LastHttpStatus, data.ErrorText));
         }
         return string.Join(Environment.NewLine, lines);
      }
   }
}
