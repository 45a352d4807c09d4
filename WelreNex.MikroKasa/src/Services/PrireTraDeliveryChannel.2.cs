using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using WelreNex.MikroKasa.Contracts;

using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Services
{

  /// <summary>
  /// Kanál doručování účtenek do prireTra Účetní polotovary.
  /// </summary>
  public sealed class PrireTraDeliveryChannel : DeliveryChannel
  {
    /// <summary>
    /// Text chyby, když uložený přístupový klíč nelze rozšifrovat (uložil ho jiný
    /// uživatel Windows nebo jiný počítač).
    /// </summary>
    public const string UNREADABLE_API_KEY_TEXT =
      "Zadejte přístupový klíč prireTra znovu (byl uložen jiným uživatelem Windows nebo na jiném počítači).";

    public PrireTraDeliveryChannel(IReceiptSender sender)
      : base(sender, preferences => preferences.IsPrireTraEnabled, CreatePrireTraConfiguration)
    {
    }

    /// <summary>
    /// Stored preferences keep the key protected; a key that cannot be unprotected throws, so
    /// delivery does not go ahead with an unreadable key.
    /// </summary>
    private static SenderConfiguration CreatePrireTraConfiguration(Preferences preferences)
    {
      string apiKey;
      if (!SecretProtector.TryUnprotect(preferences.PrireTraApiKey, out apiKey))
      {
        throw new InvalidOperationException(UNREADABLE_API_KEY_TEXT);
      }
      // A whitespace-only key becomes null, and any other key is trimmed, which matches the check
      // made by the connection test.
      return new PrireTraSenderConfiguration
      {
        ApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim(),
        RevenueTypeNames = RevenueTypeInfo.All.ToDictionary(
          info => info.Type.ToString(),
          info => info.DisplayName),
        SourceNames = Enum.GetValues(typeof(ReceiptSource)).Cast<ReceiptSource>().ToDictionary(
          source => source,
          DeliveryTexts.GetSourceText),
        PaymentMethodNames = PaymentMethodInfo.All.ToDictionary(
          info => info.Method,
          info => info.DisplayName)
      };
    }

    public override SenderConfiguration CreateConfiguration(SubjectContext subject)
    {
      if (subject == null) throw new ArgumentNullException("subject");

      // The cast holds because CreatePrireTraConfiguration always returns a
      // PrireTraSenderConfiguration; the log path is specific to the subject, so it is added only
      // here.
      PrireTraSenderConfiguration configuration =
        (PrireTraSenderConfiguration)CreatePrireTraConfiguration(subject.PreferencesStore.Current);
      configuration.LogFilePath = Path.Combine(subject.Directory, "priretra.log");
      return configuration;
    }

    public override DeliveryData CreateDeliveryData(ReceiptIssueContext context)
    {
      return new PrireTraDeliveryData();
    }

    public override TimeSpan? GetOverdueAge(Preferences preferences)
    {
      if (!preferences.IsPrireTraEnabled) return null;
      // The overdue age is at least one day, so a zero or negative PrireTraOverdueDays setting
      // becomes 1.
      return TimeSpan.FromDays(Math.Max(1, preferences.PrireTraOverdueDays));
    }

    public override string Describe(DeliveryRecord record)
    {
      // A record with no data, or data of another type, is described as a draft not yet created.
      PrireTraDeliveryData data = record?.Data as PrireTraDeliveryData;
      var lines = new List<string>
      {
        data?.DraftId == null
          ? "Účetní polotovar zatím nebyl založen."
          : string.Format("Účetní polotovar {0:D}", data.DraftId.Value) + (data.IsCompleted ? " (kompletní)" : " (založený, nedokončený)")
      };
      // The error line includes the HTTP status only when one was recorded, for example "poslední
      // chyba (HTTP 500): …".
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
